/*
 * Holds the pending bulk edit as a set of options, each pairing an Apply flag with a Value; only
 * options with Apply set are meant to change devices. HasFieldsToApply reports whether any option
 * is set. GetHashCode folds in every Apply flag but only the values of applied options. As a
 * result, two models that differ only in values of unapplied options hash the same.
 */
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Components.VideoSystems.BulkEdit
{
    public class BulkEditModel
    {
        public BulkEditOption<string> Username { get; set; } = new();
        public BulkEditOption<string> Password { get; set; } = new();
        public BulkEditOption<bool> Enabled { get; set; } = new();
        public BulkEditOption<string> Manufacturer { get; set; } = new();
        public BulkEditOption<DualScreenOptions> ScreenSetup { get; set; } = new();
        /// <summary>
        /// Value starts as null. A list must be assigned before Apply is set, because the
        /// confirmation text, GetHashCode and the updater all enumerate it when Apply is true.
        /// </summary>
        public BulkEditOption<List<ConnectivityType>> ConnectivityPreferences { get; set; } = new();
        public BulkEditOption<bool> JoinByIdMacro { get; set; } = new();
		public BulkEditOption<bool> JoinByIdPwdTeams { get; set; } = new();
		public BulkEditOption<bool> JoinByIdPwdGoogle { get; set; } = new();
		public BulkEditOption<bool> JoinByIdPwdZoom { get; set; } = new();
		public BulkEditOption<bool> ConnectControlMacro { get; set; } = new();
        public BulkEditOption<bool> GoMacro { get; set; } = new();
        public BulkEditOption<bool> LobbyAutoAdmit { get; set; } = new();
		

        /// <summary>
        /// Returns true as soon as any of the thirteen options has Apply set; a newly constructed
        /// model returns false. Any new option must be added here as well.
        /// </summary>
        public bool HasFieldsToApply()
        {
            return Enabled.Apply 
                || Username.Apply 
                || Password.Apply 
                || Manufacturer.Apply 
                || ScreenSetup.Apply 
                || ConnectivityPreferences.Apply 
                || JoinByIdMacro.Apply 
                || ConnectControlMacro.Apply 
                || GoMacro.Apply
                || LobbyAutoAdmit.Apply
                || JoinByIdPwdTeams.Apply 
                || JoinByIdPwdGoogle.Apply 
                || JoinByIdPwdZoom.Apply;
        }

        /// <summary>
        /// Example: Enabled with Apply false hashes the same whether Value is true or false, while
        /// toggling Apply changes the hash. The order of Add calls matters. System.HashCode is
        /// seeded per process, so the result cannot be stored and compared across runs.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();

            // Credentials
            hash.Add(Username.Apply);
            if (Username.Apply)
                hash.Add(Username.Value);

            hash.Add(Password.Apply);
            if (Password.Apply)
                hash.Add(Password.Value);

            // Enabled
            hash.Add(Enabled.Apply);
            if (Enabled.Apply)
                hash.Add(Enabled.Value);

            // Manufacturer
            hash.Add(Manufacturer.Apply);
            if (Manufacturer.Apply)
                hash.Add(Manufacturer.Value);

            // Screen setup
            hash.Add(ScreenSetup.Apply);
            if (ScreenSetup.Apply)
                hash.Add(ScreenSetup.Value);

            // Connectivity preferences (list)
            hash.Add(ConnectivityPreferences.Apply);
            if (ConnectivityPreferences.Apply)
            {
                // Items are added one at a time, so the hash depends on the list's contents and
                // order rather than its reference; [Cvi, ZoomVideo] and [ZoomVideo, Cvi] feed
                // different sequences.
                foreach (var item in ConnectivityPreferences.Value)
                    hash.Add(item);
            }

            // Macros
            hash.Add(JoinByIdMacro.Apply);
            if (JoinByIdMacro.Apply)
                hash.Add(JoinByIdMacro.Value);

            hash.Add(ConnectControlMacro.Apply);
            if (ConnectControlMacro.Apply)
                hash.Add(ConnectControlMacro.Value);

            hash.Add(GoMacro.Apply);
            if (GoMacro.Apply)
                hash.Add(GoMacro.Value);

            hash.Add(LobbyAutoAdmit.Apply);
            if (LobbyAutoAdmit.Apply)
                hash.Add(LobbyAutoAdmit.Value);

            // Video System Macros
            hash.Add(JoinByIdPwdTeams.Apply);
            if (JoinByIdPwdTeams.Apply)
                hash.Add(JoinByIdPwdTeams.Value);

			hash.Add(JoinByIdPwdGoogle.Apply);
			if (JoinByIdPwdGoogle.Apply)
				hash.Add(JoinByIdPwdGoogle.Value);

			hash.Add(JoinByIdPwdZoom.Apply);
			if (JoinByIdPwdZoom.Apply)
				hash.Add(JoinByIdPwdZoom.Value);

			return hash.ToHashCode();
        }
    }

    /// <summary>
    /// A new instance has Apply false and Value set to the type's default, which is null for string
    /// and list types.
    /// </summary>
    public class BulkEditOption<T>
    {
        public bool Apply { get; set; }
        public T Value { get; set; } = default!;
    }
}
