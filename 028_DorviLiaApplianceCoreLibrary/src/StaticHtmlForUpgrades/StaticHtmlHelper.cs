using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.StaticHtmlForUpgrades
{
	/// <summary>
	/// Managing the static html site used to present Appliance upgrade progress while only having a webserver running
	/// </summary>
	public static class  StaticHtmlHelper
	{
		private const string _upgradeprogressFilename = "upgrade_progress.log";
		private const string _upgradefinishedFilename = "upgrade_finishedStatus.txt";
		private const string _upgradehtmlFilename = "upgrade_status.html";

		public enum UpgradeFinishedStatusEnum
		{
			ABORTED,
			FAILED,
			COMPLETED
		}
		private static string _filepath
		{
			get
			{
				// With a debugger attached the path is empty, so the files land in the working
				// directory and FixFolderIfMissing creates nothing.
				if (Debugger.IsAttached)
					return "";

				return Path.Combine("/", "usr", "local", "www", "static", _localfoldername);
			}
		}

		private static string _localfoldername = "applianceupgrade";

		/// <summary>
		/// Relative URL under the static web root. It must stay in step with _localfoldername and
		/// _upgradehtmlFilename.
		/// </summary>
		public static string UrlPathStatichtmlfile => "/" + _localfoldername + "/" + _upgradehtmlFilename;


		private static string _upgradeprogressfileFull => Path.Combine(_filepath, _upgradeprogressFilename);
		private static string _upgradefinishedfileFull => Path.Combine(_filepath, _upgradefinishedFilename);
		
		public static void WriteFinishedFile(UpgradeFinishedStatusEnum status)
		{
			Remove_finishedfile();
			// The file holds only the enum name, e.g. COMPLETED.
			File.WriteAllText(_upgradefinishedfileFull, status.ToString());
		}
		public static void WriteProgressMsg(string text)
		{
			// Null or empty messages are dropped. Each call appends exactly one line.
			if (string.IsNullOrEmpty(text)) return;

			// **caller is responsible for prefixing logging to the static progressfile in nsot readonly local log folder
			using (StreamWriter w = File.AppendText(_upgradeprogressfileFull))
			{
				w.WriteLine(text);
			}
		}

		
		/// <summary>
		/// The folder must exist before the html and progress files are written. Removing the
		/// finished file clears the state left by a previous run.
		/// </summary>
		public static void PreparePathAndFiles()
		{
			FixFolderIfMissing();
			FixStaticHtmlfile();
			Fix_progressionfile();
			Remove_finishedfile();
		}

		private static void Remove_finishedfile()
		{
			// DELETE finishedfile if existing
			if (File.Exists(_upgradefinishedfileFull))
			{
				File.Delete(_upgradefinishedfileFull);
			}
		}
		private static void Fix_progressionfile()
		{
			//DELETE OLD FILE
			if (File.Exists(_upgradeprogressfileFull))
				File.Delete(_upgradeprogressfileFull);

			//CREATE and insert start heading for progressionfile
			File.WriteAllText(_upgradeprogressfileFull, "APPLIANCE UPGRADE" + Environment.NewLine);
		}
		private static void FixFolderIfMissing()
		{
			if (!string.IsNullOrWhiteSpace(_filepath) && !Directory.Exists(_filepath))
				Directory.CreateDirectory(_filepath);
		}
		private static void FixStaticHtmlfile()
		{
			string statichtmlfileDestinationFull = Path.Combine(_filepath, _upgradehtmlFilename);

			if (File.Exists(statichtmlfileDestinationFull))
				File.Delete(statichtmlfileDestinationFull);

			//CREATE file
			string staticfileContent = GetStaticfilecontent();
				File.WriteAllText(statichtmlfileDestinationFull, staticfileContent);
		}

		/// <summary>
		/// Getting contet of the raw file and replacing placeholders inside it
		/// </summary>
		private static string GetStaticfilecontent()
		{
			// RAWFILE
			string RawfileSearchedName = "StatichtmlfileRaw.html";
			string rawsourcefileDirectory = "StaticHtmlForUpgrades";
			// Relative path, resolved against the process working directory. It throws if the
			// template is absent.
			string rawsourcefilePath = Path.Combine(rawsourcefileDirectory, RawfileSearchedName);
			
			if (!File.Exists(rawsourcefilePath))
				throw new InvalidOperationException("Missing " + RawfileSearchedName + "!");

			//--- READ CONTENT
			return File.ReadAllText(rawsourcefilePath)
					.Replace("[FULL_FILENAME_TO_REPLACE]", _upgradeprogressfileFull);
		}
	}
}
