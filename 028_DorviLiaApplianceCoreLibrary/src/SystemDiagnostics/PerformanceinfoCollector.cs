/*
 * Samples machine CPU and memory load on a background worker and keeps a bounded, newest-first
 * history of PerformanceStatClass readings. PerformanceinfoCollector owns the worker: Start builds
 * a PerformanceinfoCollectorTaskClass with the caller's token, resumes it and relays each new
 * reading through its own NewDataitem event. Stop detaches and disposes the worker so that Start
 * can run again. On each pass the task class reads /proc/stat and /proc/meminfo when the platform
 * check reports Linux or OSX, and queries Windows otherwise, then inserts the reading at the front
 * of its list. Data is null while stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using DorviLia.Core.Library;
using System.IO;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;

namespace DorviLia.Appliance.Core.Library.SystemDiagnostics {
	public class PerformanceinfoCollector : IDisposable {
		private readonly ILogger _logger;
		private readonly ILoggerFactory _loggerFactory;
		private PerformanceinfoCollectorTaskClass _collector;
		/// <summary>
		/// Requested history length, handed to the task class, which clamps it to 1–120 items.
		/// </summary>
		private int WantedMinutesToKeep = 0;

		public PerformanceinfoCollector(ILoggerFactory loggerFactory, int rollingWindowSizeInMinutes = 15) {
			_loggerFactory = loggerFactory;
			_logger = loggerFactory.CreateLogger<PerformanceinfoCollector>();

			WantedMinutesToKeep = rollingWindowSizeInMinutes;
		}

		private void Init(System.Threading.CancellationToken cancellationtoken) {
			_collector = new PerformanceinfoCollectorTaskClass(WantedMinutesToKeep, cancellationtoken, _loggerFactory.CreateLogger<PerformanceinfoCollectorTaskClass>());
			// Removing the handler before adding it keeps exactly one subscription on the new
			// instance.
			_collector.NewDataitem -= Collector_NewDataitem;
			_collector.NewDataitem += Collector_NewDataitem;
		}

		private void Collector_NewDataitem(object sender, PerformanceStatClass newDataItem) {
			try {
				// Detaches while relaying and re-attaches in finally even if a subscriber throws;
				// the exception is logged rather than propagating back into the task's AddToList.
				_collector.NewDataitem -= Collector_NewDataitem;
				NewDataitem?.Invoke(this, newDataItem);
			} catch (Exception ex) {
				_logger.JalviviaWarning(ex, $"Failed in collector.eventhandler with {ex.Message}");
			} finally {
				_collector.NewDataitem += Collector_NewDataitem;
			}
		}

		public void Start(System.Threading.CancellationToken cancellationtoken) {
			// _collector is non-null exactly between Start and Stop, so this is the running check.
			if (_collector != null) {
				throw new Exception("Can't start, the Collector is already running. Please stop it before starting it again!");
			}

			Init(cancellationtoken);
			_collector.Resume();
		}

		public void Stop() {
			if (_collector != null) {
				// Detaching before Dispose stops further relays; nulling the field allows a later
				// Start and makes Data return null.
				_collector.NewDataitem -= Collector_NewDataitem;
				_collector.Dispose();
				_collector = null;
			}
		}

		public List<PerformanceStatClass> Data {
			get {
				if (_collector != null) {
					return _collector.Data;
				}

				return null;
			}
		}

		public string Data_asJsonString() {
			// While stopped Data is null, and Newtonsoft then returns the text null.
			return Newtonsoft.Json.JsonConvert.SerializeObject(Data);
		}

		public string Data_debuggingFriendly() {
			string resp = "";
			if (_collector?.Data != null) {
				// One line per reading, newest first, because the task class inserts at index 0.
				foreach (var item in _collector.Data) {
					resp = resp + item.AsDebugFriendly() + Environment.NewLine;
				}
			}

			return resp;
		}

		public event EventHandler<PerformanceStatClass> NewDataitem;
		protected virtual void OnNewDataitem(PerformanceStatClass newItem) {
			NewDataitem?.Invoke(this, newItem);
		}

		public void Dispose() {
			// Exceptions from Stop are logged, so Dispose does not throw them.
			try {
				Stop();
			} catch (Exception ex) {
				_logger.JalviviaWarning(ex, "Failed when trying to stop the collector.");
			}
		}

	}

	public class PerformanceinfoCollectorTaskClass : RunAsThread, IDisposable {
		#region Inner classes
		/// <summary>
		/// Turns two /proc/stat readings into CPU load: the difference of each counter on the
		/// aggregate cpu line is the time spent in that state between the two reads.
		/// </summary>
		private class LinuxProcstatClass {
			/* Here's a sample from a Procstat output, where each snapshot is taken a second apart.
			cpu  218477 1166 95667 3175585 6717 0 392 0 0 0
			cpu  218478 1166 95667 3175586 6717 0 392 0 0 0	-- It was idle 

			cpu  1041914 1001 98596 13809225 8737 0 1530 0 0 0
			cpu  1041915 1001 98597 13809227 8737 0 1530 0 0 0
			cpu  1041916 1001 98598 13809229 8737 0 1530 0 0 0 -- back to being idle
			 */

			public double user { get; set; }
			public double nice { get; set; }
			public double system { get; set; }
			public double idle { get; set; }
			public double iowait { get; set; }
			public double irq { get; set; }
			public double softirq { get; set; }

			
			public double? AverageCpuLoad {
                get {
					// Load is the non-idle share of the seven deltas. In the first sample pair
					// user and idle each rise by 1, so the load is 100 - 100*1/2 = 50. When every
					// delta is zero the division gives NaN, and null is returned.
					double load = 100 - ((idle * 100) / (user + nice + system + idle + iowait + irq + softirq));
					if (double.IsNaN(load)) {
						return null;
					}

					return load; 
				} 
			}


			public LinuxProcstatClass(string procStatOutputSnapshot1, string procStatOutputSnapshot2) {
				var snapshot1 = Procstat2cpuDoubles(procStatOutputSnapshot1);
                var snapshot2 = Procstat2cpuDoubles(procStatOutputSnapshot2);

				user = snapshot2[0] - snapshot1[0];
				nice = snapshot2[1] - snapshot1[1];
				system = snapshot2[2] - snapshot1[2];
				idle = snapshot2[3] - snapshot1[3];
				iowait = snapshot2[4] - snapshot1[4];
				irq = snapshot2[5] - snapshot1[5];
				softirq = snapshot2[6] - snapshot1[6];
			}

			private List<double> Procstat2cpuDoubles(string procstatFile) {
				// Uses only the first line, cuts the three-letter cpu prefix, trims the double
				// space and parses the space-separated counters. Fewer than seven counters makes
				// the indexing in the constructor throw.
				return procstatFile.Trim().Split("\n")[0].Substring(3).Trim().Split(" ").Select(double.Parse).ToList();
			}
		}

		private class LinuxMemstatClass {
			/* /proc/meminfo looks like this:
MemTotal:       12218044 kB
MemFree:        10910928 kB
MemAvailable:   11158740 kB
Buffers:           82220 kB
Cached:           284512 kB
SwapCached:            0 kB
Active:           942088 kB
Inactive:         243008 kB
Active(anon):     724668 kB
Inactive(anon):    10180 kB
Active(file):     217420 kB
 */
			
			public double MemTotal { get; set; }
			public double MemFree { get; set; }
			public double MemAvailable { get; set; }
			public double Buffers { get; set; }
			public double Cached { get; set; }
			public double SwapCached { get; set; }
			public double Active { get; set; }
			public double InActive { get; set; }

			public double MemoryUsage_inPercent {
                get {
					return (MemAvailable / MemTotal) * 100;
				}
            }

			/// <summary>
			/// When no snapshot is given the text is read from disk; blank text leaves every value
			/// at zero.
			/// </summary>
			public LinuxMemstatClass(string memstatSnapshot = null) {
				if (memstatSnapshot == null) {
					memstatSnapshot = System.IO.File.ReadAllText("/proc/meminfo");
				}

				if (!string.IsNullOrWhiteSpace(memstatSnapshot)) {
					// Removing units and spaces and turning line ends into colons makes keys and
					// values alternate: "MemTotal:       12218044 kB" plus a newline becomes
					// memtotal:12218044: in lowercase.
					var splitted = memstatSnapshot.Replace(" kB","").Replace(" ", "").Replace("\r\n", ":").Replace("\n", ":").ToLower().Split(':');

					var dict = new Dictionary<string, long>();
					// Stepping by two pairs each key with the value after it. A trailing newline
					// leaves an empty last element, which the Length-1 bound skips, and a repeated
					// key makes Add throw.
					for (int i = 0; i < splitted.Length-1; i += 2) {
						dict.Add(splitted[i], Convert.ToInt64(splitted[i+1]));
					}

					// A missing field throws KeyNotFoundException; values stay in kB.
					this.MemTotal = dict["memtotal"];
					this.MemFree = dict["memfree"];
					this.MemAvailable = dict["memavailable"];
					this.Buffers = dict["buffers"];
					this.Cached = dict["cached"];
					this.SwapCached = dict["swapcached"];
					this.Active = dict["active"];
					this.InActive = dict["inactive"];

				}
			}
		}
        #endregion

        public PerformanceinfoCollectorTaskClass(int minutesToKeep, System.Threading.CancellationToken cancellationtoken, ILogger<PerformanceinfoCollectorTaskClass> logger) : base(logger, "PerformanceinfoCollectorTaskClass", 60000, true, true, true, cancellationtoken) {
			// The history size is clamped to 1 through 120, so 0 becomes 1 and 500 becomes 120.
			if (minutesToKeep < 1) {
				minutesToKeep = 1;
			}

			// 2 hours
			if (minutesToKeep > 120) {
				minutesToKeep = 120;
			}

			// True on Linux or OSX, and every other platform takes the Windows path; this
			// assignment replaces the field's initializer.
			_isLinux = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ||
					 System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);

			_maxDataItems = minutesToKeep;
			// DataLock is already set here because field initializers run before the constructor
			// body.
			lock (DataLock) {
				_Data = new List<PerformanceStatClass>();
			}
		}

		private object DataLock = new object();
		private List<PerformanceStatClass> _Data;

		/// <summary>
		/// Last /proc/stat text, kept across worker passes as the baseline for the next delta.
		/// </summary>
		private string _previousCpuSnapshot;

		private readonly int _maxDataItems;
		private readonly bool _isLinux = true;

		public List<PerformanceStatClass> Data {
			get {
				// The lock covers only reading the reference; callers get the same list instance
				// that AddToList changes.
				lock (DataLock) {
					return _Data;
				}
			}
		}

		public event EventHandler<PerformanceStatClass> NewDataitem;
		protected virtual void OnNewDataitem(PerformanceStatClass newItem) {
			NewDataitem?.Invoke(this, newItem);
		}

		private void AddToList(PerformanceStatClass item) {
			lock (DataLock) {
				// Newest first. Once the count passes the limit the oldest reading, at the end, is
				// dropped, so with a limit of 15 the sixteenth insert removes the first reading.
				_Data.Insert(0, item);
				if (_Data.Count > _maxDataItems) {
					_Data.RemoveAt(_Data.Count - 1);
				}

			}

			// Raised after the lock is released, so subscribers never run while holding DataLock.
			OnNewDataitem(item);
		}

		private bool _isCancelled {
			get {
				// CancellationToken is nullable, and an absent token counts as not cancelled.
				if (IsTerminated || (CancellationToken.HasValue && CancellationToken.Value.IsCancellationRequested)) {
					return true;
				}

				return false;
			}
		}

		protected override void WorkerLoop() {
			if (_isLinux) {
				CollectInfo_LINUX();
			} else {
				CollectInfo_WINDOWS();
			}
		}

		protected override void InnerTermination() {
		}


		private void CollectInfo_LINUX() {
			try {
				// During frameworkstart this can take very long - so the service doesnt start up in time.. 
				// Solution was to update it so that it returns the HIGHEST value of the 50 checks in a row.
				double? highestCpuLoad = 0;
				int i = 0;
				// Takes up to 50 samples about a second apart and stops early on termination or
				// cancellation, keeping whatever peak it has found.
				while (!_isCancelled && i < 50) {
					// The very first call only stores a baseline and returns null, so it never
					// raises the peak.
					var answer = AverageCpuLoadSinceLastCheck_LINUX();
					if (answer != null && answer > highestCpuLoad) {
						highestCpuLoad = answer;
					}
					i++;
					System.Threading.Thread.Sleep(995);
				}

				// No reading is stored when every sample was null or zero, for example a first
				// pass that is cancelled.
				if (highestCpuLoad > 0) {
					var memstat = new LinuxMemstatClass();
					// meminfo values are in kB, so dividing by 1024 gives MB: 12218044 kB becomes
					// 11932. MemAvailable, not MemFree, is reported as free.
					var totmem = Math.Round(memstat.MemTotal / 1024);
					var freemem = Math.Round(memstat.MemAvailable / 1024);

					var data = new PerformanceStatClass(highestCpuLoad.Value, Convert.ToInt64(totmem), Convert.ToInt64(freemem));
					AddToList(data);
				}
			} catch (Exception ex) {
				// Any failure, including a parse error, only loses this pass's reading.
				_logger.JalviviaError(ex, $"failed during resource metric harvest, {ex.Message}");
			}
		}

		private double? AverageCpuLoadSinceLastCheck_LINUX() {
			if (_previousCpuSnapshot == null) {
				_previousCpuSnapshot = System.IO.File.ReadAllText("/proc/stat");
				return null;
			}

			// Rolling the snapshot forward makes each delta cover the time since the previous
			// read, even across passes.
			var snapshot1 = _previousCpuSnapshot;
			var snapshot2 = System.IO.File.ReadAllText("/proc/stat");
			_previousCpuSnapshot = snapshot2;

			var answer = new LinuxProcstatClass(snapshot1, snapshot2);

			return answer.AverageCpuLoad;
		}

		private void CollectInfo_WINDOWS() {
			// Windows takes a single reading per pass with no 50-sample peak; the CPU method never
			// returns null, so .Value does not throw.
			var cpuLoad = AverageCpuLoadSinceLastCheck_WINDOWS();
			var mem = GetSystemInfo.MemoryinfoNow_WINDOWS();

			var data = new PerformanceStatClass(cpuLoad.Value, Convert.ToInt64(mem.TotalMb), Convert.ToInt64(mem.FreeMb));
			AddToList(data);
		}


		private double? AverageCpuLoadSinceLastCheck_WINDOWS() {
			var cpuResp = OperatingSystems.WindowsHelper.RunInCmd_silentlyAndReturnOutput("cpu get LoadPercentage /value"); // they forgot the % sign, but i think its returning percent.
			var splitted = cpuResp.Trim().Split('\n')[0].Split(new[] { '=', '\u0001' });
			double cpuLoad = 0;
			if (splitted.Length > 1 && !string.IsNullOrEmpty(splitted[1])) {
				cpuLoad = Double.Parse(splitted[1]);
			}

			return cpuLoad;
		}
	}

	[DebuggerDisplay("{AsDebugFriendly()}")]
	public class PerformanceStatClass {
		public string AsDebugFriendly() {
			// The time text comes from DatetimeStringHelper; megabytes are shown with group
			// separators and percentages padded to width three.
			var tid = DateAndTime.DatetimeStringHelper.Formatted_norwegian_onlyTimeIfToday(this.Timestamp);
			var total = string.Format("{0:n0}", Convert.ToInt32(this.Memory_totalMb));
			var free = string.Format("{0:n0}", Convert.ToInt32(this.Memory_freeMb));

			return $"{tid} - CPU {this.Cpu_usagePercent,3}% - RAM {this.Memory_usagePercent,3}%  (total:{total}MB, free:{free}MB)";
		}

		public string AsJsonString() {
			return Newtonsoft.Json.JsonConvert.SerializeObject(this);
		}

		public PerformanceStatClass() { }
		/// <summary>
		/// Stamps the current UTC time and rounds CPU to two decimals, so 37.456 becomes 37.46.
		/// </summary>
		public PerformanceStatClass(double cpuload, long memoryTotalMb, long memoryFreeMb) {
			Timestamp = DateTime.UtcNow;
			Cpu_usagePercent = Math.Round(cpuload, 2);
			Memory_totalMb = memoryTotalMb;
			Memory_freeMb = memoryFreeMb;
		}

		public double Cpu_usagePercent { get; set; }
		public double Memory_usagePercent {
			get {
				// Computed on each read from the stored MB values: total 8000 and free 2000 give
				// 25 available, so 75 is returned.
				var avail = Memory_freeMb / Memory_totalMb * 100;
				return Math.Round(100 - avail, 2);
			}
		}
		public double Memory_totalMb { get; set; }
		public double Memory_freeMb { get; set; }
		public DateTime Timestamp { get; set; }
	}
}
