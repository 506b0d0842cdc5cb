/*
 * Reads the debug-logging flag once at initialization, then lets the user flip it and ask for a
 * log bundle. Both actions show progress through a message box. _loading and _bundled track the
 * bundle run, and _bundled becomes true only after a run succeeds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.LogBundle;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.Core.Library.Log.ModernLog;
using System.Threading.Tasks;

namespace DorviLia.ConfigV2.Components.Pages
{
	[Authorize(Policy = "ConfigAccess")]
	[Route("logs")]
	[Layout(typeof(MainLayout))]
	public partial class LogBundlePage : ComponentBase
	{
		private bool _debugLogs;
		private VeldelorMessageBox? _messageBox;
		private bool _loading;
		private bool _bundled;
		[Inject] private ILogBundler LogBundler { get; set; } = default!;
		[Inject] private ILogger<LogBundlePage> Logger { get; set; } = default!;

		protected override void OnInitialized()
		{
			_debugLogs = LogBundler.GetDebugFlag();
			base.OnInitialized();
		}

		private async Task OnDebugLogsChanged()
		{
			// The local flag flips first, so the message below and the value passed to SetDebugLog
			// both use the new state.
			_debugLogs = !_debugLogs;
			if (_debugLogs)
			{
				_messageBox?.ShowInformation("Enabling debug logs");
			}
			else
			{
				_messageBox?.ShowInformation("Disabling debug logs");
			}

			await LogBundler.SetDebugLog(_debugLogs);
			// The message is cleared only after SetDebugLog completes, so it stays visible while
			// the call is awaited.
			_messageBox?.Clear();
		}

		private async Task CreateLogBundle()
		{
			try
			{
				_loading = true;
				// Reset before each run so a success from an earlier run does not show while a new
				// one runs or after it fails.
				_bundled = false;
				_messageBox?.ShowLoading("Creating log bundle, this might take some time");
				await LogBundler.CreateLogBundle();
				_messageBox?.ShowSuccess("Successfully created log bundle");
				_bundled = true;
			}
			catch (System.Exception ex)
			{
				// The same text, the fixed prefix plus the exception message, is written to the
				// log and shown to the user.
				string error = "Failed to create log bundle, " + ex.Message;
				Logger.JalviviaError(error);
				_messageBox?.ShowError(error);
			}
			finally
			{
				// Runs after both success and failure, so the loading state always ends.
				_loading = false;
			}
		}
	}
}
