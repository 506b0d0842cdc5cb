/*
 * Holds process-wide database settings: two fixed credential bundles, a lazily loaded
 * BootstrapPersistentData that BootstrapPersistentDataOverride can replace, and thin wrappers
 * around EncryptionHelper.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database
{
    public static class StaticConfigurations
    {
        /// <summary>
        /// readonly fixes only the reference; AuthBundle's fields are public and any caller can
        /// still reassign them. s901_DatabaseUserRights reads PitbullAuth.Username.
        /// </summary>
        public static readonly AuthBundle PitbullAuth = new AuthBundle { Username = "pbuser", Password = "<pitbull-db-password>" };
        public static readonly AuthBundle GrafanaAuth = new AuthBundle { Username = "grafanauser", Password = "<grafana-db-password>" };

        private static BootstrapPersistentData _bootstrapPersistentData;
        private static readonly object _getDecryptedSystemBootstrapLock = new object();
        
        /// <summary>
        /// This property is write-only from outside. When set, the getter below returns it without
        /// locking and without loading or touching the cached bootstrap; setting it back to null
        /// falls back to that cache.
        /// </summary>
        public static BootstrapPersistentData BootstrapPersistentDataOverride { private get; set; }

        /// <summary>
        /// Every read without an override takes the lock. The load runs once, but if it throws,
        /// nothing is cached and the next read tries again.
        /// </summary>
        public static BootstrapPersistentData GetDecryptedSystemBootstrap  // make it lazyloading specifically if its needed
        {
            get
            {
                // check if this property is explicitly set (by tests presumably)
                if (BootstrapPersistentDataOverride != null)
                {
                    return BootstrapPersistentDataOverride;
                }

                // otherwise just obey normal lazyloading
                lock (_getDecryptedSystemBootstrapLock)
                {
                    // The null check sits inside the lock, so two threads arriving together load
                    // only once.
                    if (_bootstrapPersistentData == null)   // that could change in the meantime, since we could have entered twice and already loaded

                    {
                        _bootstrapPersistentData = LoadBootstrapAndEnsureEncryptedPasswords();
                    }
                }

                return _bootstrapPersistentData;
            }
        }

        /// <summary>
        /// Builds the bootstrap from whatever
        /// DatabaseBootstrapRawFilehandler.ConstructorSearchAndAutoLoad returns; this method itself
        /// does nothing with passwords.
        /// </summary>
        private static BootstrapPersistentData LoadBootstrapAndEnsureEncryptedPasswords()
        {
            var systemBootstrapPersistentData = new BootstrapPersistentData(DatabaseBootstrapRawFilehandler.ConstructorSearchAndAutoLoad());
            return systemBootstrapPersistentData;
        }

        /// <summary>
        /// Both wrappers forward to EncryptionHelper unchanged.
        /// </summary>
        public static string Decrypt_default(string encryptedText)
        {
            return EncryptionHelper.Decrypt(encryptedText);
        }

        public static string Encrypt_default(string plaintext)
        {
            return EncryptionHelper.Encrypt(plaintext);
        }
    }

    public class AuthBundle
    {
        public string Username;
        public string Password;
    }
}
