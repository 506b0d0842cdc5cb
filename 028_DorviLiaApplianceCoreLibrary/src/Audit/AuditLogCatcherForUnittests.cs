using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.Appliance.Core.Library.Audit
{
	public class AuditLogCatcherForUnittests : IAuditLogWriter
	{
		private readonly Microsoft.Extensions.Logging.ILogger<AuditLogCatcherForUnittests> _logger;
		private readonly List<string> _audititems = new();
		public AuditLogCatcherForUnittests(Microsoft.Extensions.Logging.ILogger<AuditLogCatcherForUnittests> logger)
		{
			_logger = logger;
		}

		public void WriteRaw(string text)
		{
			_logger.JalviviaInformation(text);
			_audititems.Add(text);
		}

		public List<string> GetAuditItems()
		{
			//Do not return reference to underlying list so it cant get messed up in tests
			return _audititems.ToList();
		}

		public string GetAuditAsSingleText()
		{
			return string.Join(Environment.NewLine, GetAuditItems());
		}


		/// <summary>
		/// This finds the line in the audit output that has the Status {status} and EXACTLY ONE instance, matching the parts that IS NOT NULL!
		/// We still allow checking for other fields being there or not as many times it is only eg extra details or headers that we care about not matching ie dynamic values.
		/// The caller should make sure they are using the parts in the validation that they really care about so there is not e.g. extra details unexpected.
		/// If no match is found, this method throws with an exact description of the circumstances, and a listing with the full audit section that was inside the try (or rest of the code that called this).
		/// </summary>
		/// <param name="status">Mandatory status - usually AuditStatus.Success or AuditStatus.Failure</param>
		/// <param name="codeLocation">Eg. "DorviLia/Infrastructure/Example/Controllers/ExampleController.cs"</param>
		/// <param name="functionality">Free text. Defined in caller. Most cases this is the name of the function that does the auditlog calls.</param>
		/// <param name="username"></param>
		/// <param name="ipAddress">Ipaddress of the one calling the method that gets audited inside the try, can be ipv6</param>
		/// <param name="extraDetails">If the call has some special info, this is included.</param>
		/// <param name="error">Only applies to Status Failure</param>
		public void AssertHasExactlyOneInstance(AuditStatus status, string? codeLocation = null, string? functionality = null, string? username = null, string? ipAddress = null, string? extraDetails = null, string? error = null)
		{
            var headerWidth = 25;
			//Make errormessage that is included in the throws to let the tester know *why* the test failed.
			var errormessage = "\n" +
				$"EXPECTED TO FIND A LINE WITH THE FOLLOWING\n" +
				$"{TextHelper.FixedWidthPadded("- Status", headerWidth)}{status.ToString()}\n";
			if (codeLocation != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- CodeLocation", headerWidth)}{codeLocation}{Environment.NewLine}";
			if (functionality != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- Functionality", headerWidth)}{functionality}{Environment.NewLine}";
			if (username != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- User", headerWidth)}{username}{Environment.NewLine}";
			if (ipAddress != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- CallingIP", headerWidth)}{ipAddress}{Environment.NewLine}";
			if (extraDetails != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- ExtraDetails", headerWidth)}{extraDetails}{Environment.NewLine}";
			if (error != null)
				errormessage += $"{TextHelper.FixedWidthPadded("- Error", headerWidth)}{error}{Environment.NewLine}";

			var auditItems = GetAuditItems();

			if (auditItems.Count == 0)
				throw new Exception($"Unable to find specific audit line in the audit log which was EMPTY." + errormessage);

			//Case sensitive and space sensitive
			var filteredAuditList = auditItems.Where(ai => ai != null && ai.Contains($" Status: {status.ToString()}")).ToList();
            if (codeLocation != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" CodeLocation: {codeLocation}")).ToList();
            if (functionality != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" Functionality: {functionality}")).ToList();
            if (username != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" User: {username}")).ToList();
            if (ipAddress != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" CallingIP: {ipAddress}")).ToList();
            if (extraDetails != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" ExtraDetails: {extraDetails}")).ToList();
            if (error != null)
                filteredAuditList = filteredAuditList.Where(ai => ai != null && ai.Contains($" Error: {error}")).ToList();


			if (filteredAuditList.Count == 1)
				return;
			if (filteredAuditList.Count < 1)
				throw new Exception($"Unable to find the specific audit line in the audit log which had a total of {auditItems.Count} lines.\nOne or more fields do not match any line in the audit log." + "\n" + errormessage + "\n" + "\n" + "--------------------------------------------" + "\n" + "FULL AUDIT LOG BELOW" + "\n" + "--------------------------------------------" + "\n" + GetAuditAsSingleText());
			if (filteredAuditList.Count > 1)
				throw new Exception($"Expected single match in audit log, but found {filteredAuditList.Count} matches. Audit log had a total of {auditItems.Count} lines.\n" + errormessage + "\n" + "\n" + "--------------------------------------------" + "\n" + "FULL AUDIT LOG BELOW" + "\n" + "--------------------------------------------" + "\n" + GetAuditAsSingleText());
		}
	}
}
