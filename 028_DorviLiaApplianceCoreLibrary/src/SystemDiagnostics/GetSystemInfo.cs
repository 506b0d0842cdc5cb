namespace DorviLia.Appliance.Core.Library.SystemDiagnostics {
	/// <summary>
	/// System information read through wmic on Windows.
	/// </summary>
	public static class GetSystemInfo {
		public class MemoryinfoClass {
			public double TotalMb { get; set; }
			public double FreeMb { get; set; }
		}

		/// <summary>
		/// wmic gives TotalVisibleMemorySize and FreePhysicalMemory in KB, as "Name=value" lines.
		/// </summary>
		public static MemoryinfoClass MemoryinfoNow_WINDOWS() {
			var resp = OperatingSystems.WindowsHelper.RunInCmd_silentlyAndReturnOutput("OS get FreePhysicalMemory,TotalVisibleMemorySize /value");
			var values = resp.Split('\n')
				.Select(l => l.Trim().Split('='))
				.Where(kv => kv.Length == 2 && kv[1].Length > 0)
				.ToDictionary(kv => kv[0], kv => double.Parse(kv[1]) / 1024);
			return new MemoryinfoClass {
				TotalMb = values.GetValueOrDefault("TotalVisibleMemorySize"),
				FreeMb = values.GetValueOrDefault("FreePhysicalMemory")
			};
		}
	}
}
