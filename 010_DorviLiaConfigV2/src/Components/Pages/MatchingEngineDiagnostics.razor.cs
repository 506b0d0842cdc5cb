/*
 * Lets a user check how the matching engine reads a calendar invite, taking the invite body by
 * clipboard button, by manual paste into an editor, or by uploading a file. Every input path ends
 * by storing text in _appointmentContent and calling TryDoMatch, which fills the result, the
 * simplified text and the debug info that the render tree reads. SetMode resets all of that state
 * whenever the input path changes, so results from one path never carry over to another. Rendering
 * is done by hand in BuildRenderTree, and the page injects its own script defining the two
 * functions it calls through JS interop.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MimeKit;
using MimeKit.Text;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.MatchingDiagnostics;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.Core.Library.Log;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Editor;

namespace DorviLia.ConfigV2.Components.Pages;

/// <summary>
/// Routable page at "matching", guarded by the "ConfigAccess" policy. Its services come in through
/// the constructor rather than by property injection.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
[Route("matching")]
[Layout(typeof(Layout.MainLayout))]
public class MatchingEngineDiagnosticsPage : ComponentBase
{
    /// <summary>
    /// The three input paths. AutomaticPasteButton is the zero value, so a new page starts in that
    /// mode without SetMode being called.
    /// </summary>
    private enum FlowMode
    {
        AutomaticPasteButton,
        ManualPaste,
        FileUpload
    }

    private ILogger<MatchingEngineDiagnosticsPage> _logger;
    private ILoggerFactory _loggerFactory;
    private IJSRuntime _js;

    /// <summary>
    /// Both message boxes are filled in by component reference capture during rendering, so they
    /// are null until the first render. That is why every call on them goes through ?.
    /// </summary>
    private VeldelorMessageBox? _feedbackPasteFromClipboard;
    private VeldelorMessageBox? _errorBox;

    private bool _shouldShowDetails;

    /// <summary>
    /// Result of the quick text match. It is null before any match and after Reset, and it is
    /// handed straight to MatchingResultsDisplay.
    /// </summary>
    private MatchingresultItem? _matchingResult;
    /// <summary>
    /// Filled only when the quick match found a known meeting type. Being empty is what hides the
    /// debug section and the "Show less" link.
    /// </summary>
    private string? _debugInfoFromLastMatching;

    /// <summary>
    /// True as soon as there is any non-whitespace input, even if matching failed. The results
    /// display and the result actions depend on this rather than on a successful match.
    /// </summary>
    private bool HasPotentialInviteToMatchOn =>
        !string.IsNullOrWhiteSpace(_appointmentContent);

    /// <summary>
    /// Output of HtmlWasher.RemoveHtml on the latest input. It is shown under "Stripped Content"
    /// and written into the ZIP file.
    /// </summary>
    private string _appointmentContentSimplified;

    private string _appointmentContent;
    private string _uploadedFileName;

    private FlowMode _currentMode;
    /// <summary>
    /// Serves both as the validation list in HandleFileSelected and as AllowedExtensions for the
    /// file picker, so the two always agree.
    /// </summary>
    private readonly List<string> _supportedFileExtensions;
    /// <summary>
    /// While false, BuildRenderTree hides the input cards. TryDoMatch sets it false after a
    /// successful match, and Reset or a failed match sets it back to true.
    /// </summary>
    private bool _showEditor;


    public MatchingEngineDiagnosticsPage(ILogger<MatchingEngineDiagnosticsPage> logger, ILoggerFactory loggerFactory,
        IJSRuntime js)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _js = js;
        _appointmentContent = string.Empty;
        _uploadedFileName = string.Empty;
        _supportedFileExtensions = new List<string>
        {
            ".eml", ".ics", ".html", ".htm", ".txt"
        };
        _showEditor = true;

        // Reset clears this whenever the mode changes, and the manual card is only reachable
        // through a mode change. So the editor is always empty when it first appears.
        EditorContent = "<p>Initial content</p>";
    }

    #region PASTE / MATCH / RESET STUFF

    /// <summary>
    /// Handler for the DIAGNOSE button. Because it is wired through EventCallback, the page
    /// re-renders once the awaited work is finished.
    /// </summary>
    private async Task PasteFromClipboard()
    {
        Reset();

        // Calls getClipboardHtml from ClientScript. That function returns the text/html flavour if
        // any clipboard item has one, otherwise plain text, and it prefixes any failure with
        // "[ERROR]".
        var raw = await _js.InvokeAsync<string>("getClipboardHtml");

        // The error check comes before the emptiness check, so a failure from the script shows up
        // as an error and not as the "nothing pasted" warning.
        if (raw?.StartsWith("[ERROR]") == true)
        {
            // Strips the marker so the box shows only the browser's message. For example,
            // "[ERROR]Read permission denied." becomes "Read permission denied.".
            _errorBox?.ShowError(raw.Replace("[ERROR]", ""));
            return;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            ShowFeedback("Nothing was pasted from the clipboard. Did you remember to first copy the text from an appointment in your calendar? See instructions above.");
            return;
        }

        _appointmentContent = raw;

        if (HasPotentialInviteToMatchOn)
        {
            TryDoMatch();
        }
    }

    /// <summary>
    /// Returns the page to a blank input state. It is used by the Reset button and by SetMode.
    /// Clearing _appointmentContent makes HasPotentialInviteToMatchOn false, which hides the
    /// results and the result actions.
    /// </summary>
    private void Reset()
    {
        _shouldShowDetails = false;
        _showEditor = true;
        _appointmentContent = string.Empty;
        _uploadedFileName = string.Empty;
        _matchingResult = null;
        _debugInfoFromLastMatching = null;
        EditorContent = string.Empty;
        ClearAllFeedbackMessages();
    }

    private void ClearAllFeedbackMessages()
    {
        _feedbackPasteFromClipboard?.Clear();
        _errorBox?.Clear();
    }

    /// <summary>
    /// Wraps bare fragments so that the ZIP file holds a full HTML document. The check ignores
    /// case: "&lt;p&gt;Hi&lt;/p&gt;" becomes
    /// "&lt;html&gt;&lt;head&gt;&lt;/head&gt;&lt;body&gt;&lt;p&gt;Hi&lt;/p&gt;&lt;/body&gt;&lt;/html&gt;",
    /// while input containing "&lt;HTML lang=\"en\"&gt;" already matches "&lt;html " and is
    /// returned unchanged.
    /// </summary>
    private string GetInviteAsHtmlPage()
    {
        if (_appointmentContent.ToLower().Contains("<html>") || _appointmentContent.ToLower().Contains("<html "))
        {
            return _appointmentContent;
        }
        else
        {
            return "<html><head></head><body>" + _appointmentContent + "</body></html>";
        }
    }

    private void ShowPasteButtonAlternative()
    {
        SetMode(FlowMode.AutomaticPasteButton);
    }

    private void ShowManualPasteAlternative()
    {
        SetMode(FlowMode.ManualPaste);
    }

    private void ShowFileUploadAlternative()
    {
        SetMode(FlowMode.FileUpload);
    }

    /// <summary>
    /// The details section shows the content preview, plus the debug cards when debug info exists.
    /// </summary>
    private void DoShowDetails()
    {
        _shouldShowDetails = true;
    }

    private void HideShowDetails()
    {
        _shouldShowDetails = false;
    }

    /// <summary>
    /// Runs the matching in two steps. MatchFromText gives the result shown to the user. Only when
    /// that result has a known meeting type does Match_fromSinglebody run as well, to collect the
    /// full debug text. Any exception is logged and shown, and the editor stays visible so the user
    /// can try again.
    /// </summary>
    private void TryDoMatch()
    {
        ClearAllFeedbackMessages();

        try
        {
            // Computed before matching so that the stripped text is there for the details and the
            // ZIP file even if the engine later throws.
            _appointmentContentSimplified = new HtmlWasher().RemoveHtml(_appointmentContent);

            var matchingEngine = new Engine(_loggerFactory);
            _matchingResult = matchingEngine.MatchFromText(_appointmentContent);

            // UNKNOWN_VALUE and NOT_SET both count as "nothing found", the same as a null result.
            var foundMeetingContent = _matchingResult is not null && _matchingResult.Basicmeetingtype != BasicmeetingtypeEnum.UNKNOWN_VALUE &&
                                          _matchingResult.Basicmeetingtype != BasicmeetingtypeEnum.NOT_SET;

            if (foundMeetingContent)
            {
                var completeMatching = matchingEngine.Match_fromSinglebody(_appointmentContent, CalendarOriginEnum.InCalendar);
                _debugInfoFromLastMatching = completeMatching.Matching_completedebugginginfo();
                // Hides the input cards after a successful match, so only the results and their
                // actions stay on screen.
                _showEditor = false;
            }
            else
            {
                ShowFeedback("Was not able to find any meeting details. Did you copy the full body of the calendar invite? You can check the 'PREVIEW OF CONTENT' below, is that the content from you invite?");
                // Forces the preview open so the user can see what was actually captured. There is
                // no debug info here, so neither "Show more" nor "Show less" is rendered.
                _shouldShowDetails = true;
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Failed with '{ErrorMessage}' in {FailingRazorPage} when trying to match on what is expected to be an appointment body.", e.Message, nameof(MatchingEngineDiagnosticsPage));

            _errorBox?.ShowError(e.Message, "MATCHING FAILED");
            _showEditor = true;
        }
    }

    #endregion

    #region EDITOR MODE

    /// <summary>
    /// Bound to the TelerikEditor's Value. It is also what IsEditorFieldEmpty checks to decide
    /// whether to draw the watermark.
    /// </summary>
    private string EditorContent { get; set; }

    /// <summary>
    /// Stores the value before the emptiness check so that the watermark follows the editor even
    /// when nothing is matched. Any non-empty edit starts a new match straight away.
    /// </summary>
    private void OnEditorValueChanged(string newValue)
    {
        EditorContent = newValue;

        var noContentFound = IsEditorFieldEmpty();
        if (noContentFound)
        {
            return;
        }

        _appointmentContent = newValue;
        TryDoMatch();
    }

    /// <summary>
    /// The editor's empty state can arrive as "&lt;p&gt;&lt;/p&gt;", so that exact string counts as
    /// empty along with null and "". Something like "&lt;p&gt; &lt;/p&gt;" does not count as empty
    /// and will be matched.
    /// </summary>
    private bool IsEditorFieldEmpty()
    {
        if (string.IsNullOrEmpty(EditorContent))
        {
            return true;
        }

        if (EditorContent == "<p></p>")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Selecting the current mode again does nothing, which keeps any result already on screen.
    /// Switching to a different mode clears everything through Reset first.
    /// </summary>
    private void SetMode(FlowMode newMode)
    {
        if (newMode != _currentMode)
        {
            Reset();
            _currentMode = newMode;
        }
    }

    #endregion

    #region FILE UPLOAD STUFF

    /// <summary>
    /// Only the first selected file is used, and the picker is also set to single selection. Unlike
    /// the paste path, this does not call Reset first.
    /// </summary>
    public async Task HandleFileSelected(FileSelectEventArgs args)
    {
        var uploadedFile = args.Files.FirstOrDefault();
        var noFileFound = uploadedFile == null;
        if (noFileFound)
        {
            _logger.JalviviaDebug("No file uploaded");
            return;
        }

        // Stored before validation so that the error message, and any later ZIP headline, can name
        // the file.
        _uploadedFileName = uploadedFile.Name;

        // The extension is lowercased before the lookup, so "Invite.ICS" is accepted as ".ics". A
        // name with no extension gives "", which is not in the list and is reported as
        // unsupported.
        var fileExtension = Path.GetExtension(uploadedFile.Name).ToLowerInvariant();
        var noSupportedFileType = !_supportedFileExtensions.Contains(fileExtension);

        if (noSupportedFileType)
        {
            var errorMessage = $"File '{_uploadedFileName}' is not one of the supported file types. File type '{fileExtension!.ToUpper()}' is not supported.";
            _errorBox?.ShowError(errorMessage, string.Empty, false);
            return;
        }

        try
        {
            var uploadedContent = await GetContentFromFile(uploadedFile, fileExtension);
            _appointmentContent = uploadedContent;
            TryDoMatch();
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Failed with '{ErrorMessage}' when trying to upload file '{Filename}'",  e.Message, _uploadedFileName);
            _errorBox?.ShowError(e.Message);
        }
    }

    /// <summary>
    /// Reads the whole upload into memory once, then hands the bytes to a reader chosen by
    /// extension. .ics and .eml get their own extraction, while .html, .htm and .txt are taken as
    /// raw text.
    /// </summary>
    private async Task<string> GetContentFromFile(FileSelectFileInfo fileInfo, string fileExtension)
    {
        using var ms = new MemoryStream();
        await fileInfo.Stream.CopyToAsync(ms);
        var uploadedFileBytes = ms.ToArray();

        //from here on, handle the "ics-like" file types - calendar file and "calendar message"
        switch (fileExtension)
        {
            case ".ics":
                var bodyFromIcsFile = await GetBodyFromIcsFile(uploadedFileBytes);
                return bodyFromIcsFile;
            case ".eml":
                var htmlFromEml = await GetHtmlFromEmlFile(uploadedFileBytes);
                return htmlFromEml;
            default:
                var fileAsString = await GetRawContentFromFile(uploadedFileBytes);
                return fileAsString;
        }
    }

    /// <summary>
    /// StreamReader detects a byte order mark and otherwise reads the bytes as UTF-8.
    /// </summary>
    private async Task<string> GetRawContentFromFile(byte[] uploadedFileBytes)
    {
        using var stream = new MemoryStream(uploadedFileBytes);
        using var content = new StreamReader(stream);
        var contentString = await content.ReadToEndAsync();
        return contentString;
    }

    /// <summary>
    /// MimeKit parses the message. The HTML body is preferred, then the plain text body, and if
    /// neither exists the result is an empty string, which leaves HasPotentialInviteToMatchOn
    /// false.
    /// </summary>
    private async Task<string> GetHtmlFromEmlFile(byte[] uploadedFileBytes)
    {
        using var stream = new MemoryStream(uploadedFileBytes);
        var email = await MimeMessage.LoadAsync(stream);
        var htmlBody = email?.HtmlBody ?? email?.TextBody ?? string.Empty;
        return htmlBody;
    }

    /// <summary>
    /// Decodes the calendar file as text and passes it to IcsParser.GetDescription, so only the
    /// description it extracts reaches the matcher.
    /// </summary>
    private async Task<string> GetBodyFromIcsFile(byte[] uploadedFileBytes)
    {
        using var reader = new StreamReader(new MemoryStream(uploadedFileBytes));
        var content = await reader.ReadToEndAsync();

        var icsParser = new IcsParser();
        var bodyFromIcsFile = icsParser.GetDescription(content, 15);
        return bodyFromIcsFile;
    }

    #endregion

    #region HELPERS ETC. 

    /// <summary>
    /// Builds a ZIP file in memory with two entries and sends it to the browser through the
    /// downloadFile script function as base64. Any failure is logged and shown in the error box
    /// instead of being thrown.
    /// </summary>
    private async Task CreateZip()
    {
        try
        {
            // The enum prints by name. So an upload of "meeting.eml" gives "Invite was imported
            // from the file 'meeting.eml'.", and the manual path gives "Invite was copy-pasted
            // (ManualPaste).".
            var headline = _currentMode == FlowMode.FileUpload
                ? $"Invite was imported from the file '{_uploadedFileName}'."
                : $"Invite was copy-pasted ({_currentMode}).";

            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive is what writes the ZIP directory, so the bytes must be read after this block
            // ends and not inside it.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                var inviteHtmlPage = zip.CreateEntry("CalendarInvite.html");
                await using (var entryStream = inviteHtmlPage.Open())
                await using (var writer = new StreamWriter(entryStream))
                {
                    await writer.WriteLineAsync(GetInviteAsHtmlPage());
                }

                var debugInfoFileInZip = zip.CreateEntry("DetailsFromTheMatching.txt");
                var contentStreamForDebugInfoFile =
                    $"Generated by ConfigV2 version {ProgramVersion.Version.GetVersion()}.\n\n" +
                    $"{headline}\n\n" +
                    $"\n\n\n\n\n\n\n\n\n" +
                    $"**********************************\n" +
                    $"* SIMPLIFIED APPOINTMENT CONTENT *\n" +
                    $"**********************************\n" +
                    $"{_appointmentContentSimplified}" +
                    $"\n\n\n\n\n\n\n\n\n" +
                    $"*****************************\n" +
                    $"* DEBUG INFO FROM MATCHING *\n" +
                    $"*****************************\n" +
                    $"{_debugInfoFromLastMatching}";

                await using (var entryStream = debugInfoFileInZip.Open())
                await using (var writer = new StreamWriter(entryStream))
                {
                    await writer.WriteLineAsync(contentStreamForDebugInfoFile);
                }
            }

            ms.Position = 0;
            var zipBytes = ms.ToArray();
            var base64 = Convert.ToBase64String(zipBytes);
            // ClientScript turns the base64 into a data URL and clicks a temporary link, so the
            // download happens without a server round trip.
            await _js.InvokeVoidAsync("downloadFile", "application/zip", "InviteResultSendToDorviLia.zip", base64);
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Failed with '{ErrorMessage}' in {FailingRazorPage} when trying to create ZIP-file.", e.Message, nameof(MatchingEngineDiagnosticsPage));
            _errorBox?.ShowError(e.Message);
        }
    }

    /// <summary>
    /// All three modes send warnings to the same message box, the one captured in the automatic
    /// card. Any other enum value drops the message.
    /// </summary>
    private void ShowFeedback(string message)
    {
        switch (_currentMode)
        {
            case FlowMode.AutomaticPasteButton:
            case FlowMode.ManualPaste:
            case FlowMode.FileUpload:
                _feedbackPasteFromClipboard?.ShowWarning(message);
                break;
            default:
                return;
        }
    }

    #endregion

    #region RENDERING

    private const string AutomaticPasteInstructions =
        "<div>Open your calendar, find the appointment you want to diagnose.<br>" +
        "Select <strong>all</strong> the text in <strong>body</strong> of the appointment.<br>" +
        "Copy the text to your clipboard, by pressing <strong>CTRL + C</strong> (on Windows/Linux) or <strong>COMMAND + C</strong> (on Mac).<br>" +
        "<br>" +
        "Then go back to this web page and press the button marked <strong>DIAGNOSE</strong>.<br>" +
        "<br>" +
        "<strong>NOTE!</strong> " +
        "The first time you press the button below, you will be asked to <strong>ALLOW ACCESS TO THE CLIPBOARD.</strong></div>";

    private const string ManualPasteInstructions =
        "<div>Open your calendar, find the appointment you want to diagnose.<br>" +
        "Select <strong>all</strong> the text in <strong>body</strong> of the appointment.<br>" +
        "Copy the text to your clipboard, by pressing <strong>CTRL + C</strong> (on Windows/Linux) or <strong>COMMAND + C</strong> (on Mac).<br>" +
        "<br>" +
        "Then go back to this web page and click the text box below to set focus on it.<br>" +
        "Paste the clipboard content, by pressing <strong>CTRL + V</strong> (on Windows/Linux) or <strong>COMMAND + V</strong> (on Mac).<br></div>";

    /// <summary>
    /// Defines downloadFile and getClipboardHtml. Their names must match the strings passed to
    /// InvokeVoidAsync and InvokeAsync elsewhere on this page.
    /// </summary>
    private const string ClientScript = @"<script>
  function downloadFile(contentType, fileName, base64Data) {
    const link = document.createElement('a');
    link.href = ""data:"" + contentType + "";base64,"" + base64Data;
    link.download = fileName;
    link.click();
  }

  window.getClipboardHtml = async function () {
    if (!navigator.clipboard) {
      return ""[ERROR]Clipboard API not available (requires HTTPS or localhost)"";
    }

    try {
      const items = await navigator.clipboard.read();
      for (const item of items) {
        if (item.types.includes(""text/html"")) {
          const blob = await item.getType(""text/html"");
          return await blob.text();
        }
      }
      return await navigator.clipboard.readText();
    } catch (err) {
      console.error(""Clipboard read failed"", err);
      return ""[ERROR]"" + (err && err.message ? err.message : String(err));
    }
  }
</script>";

    /// <summary>
    /// Render order is: error box, results, input card (only while _showEditor is true), result
    /// actions, details, and finally the script. Sequence numbers are fixed literals, and each
    /// helper takes a start number and uses fixed offsets after it. New content must fit into gaps
    /// that do not overlap these ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1, box => _errorBox = (VeldelorMessageBox)box);
        builder.CloseComponent();

        if (HasPotentialInviteToMatchOn)
        {
            builder.OpenComponent<MatchingResultsDisplay>(2);
            builder.AddComponentParameter(3, "Results", _matchingResult);
            builder.CloseComponent();
        }

        if (_showEditor)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "diag-shell");

            switch (_currentMode)
            {
                case FlowMode.ManualPaste:
                    RenderManualPasteCard(builder);
                    break;
                case FlowMode.FileUpload:
                    RenderFileUploadCard(builder);
                    break;
                default:
                    RenderAutomaticPasteCard(builder);
                    break;
            }

            builder.CloseElement();
        }

        if (HasPotentialInviteToMatchOn)
        {
            RenderResultActions(builder);
        }

        if (_shouldShowDetails)
        {
            RenderDetails(builder);
        }

        // Uses sequence 145, after the last range used by RenderPreformatted (141 to 144).
        builder.AddMarkupContent(145, ClientScript);
    }

    private void RenderAutomaticPasteCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "diag-card");
        builder.AddAttribute(8, "data-test-id", "AutomaticPastContent");
        builder.AddMarkupContent(9, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--primary\">AUTOMATIC</span><h3>Diagnose From Clipboard</h3></div>");
        builder.AddMarkupContent(10, "<p class=\"diag-card__text\">Copy your calendar invite body and run diagnostics directly from the clipboard.</p>");

        // RenderInfoBox uses sequences 11 to 14, so the next element starts at 16.
        RenderInfoBox(builder, 11, "INSTRUCTIONS", AutomaticPasteInstructions);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "diag-card__actions");
        builder.OpenComponent<TelerikButton>(18);
        builder.AddComponentParameter(19, "Id", "diagnoseButton");
        builder.AddComponentParameter(20, "ThemeColor", "primary");
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteFromClipboard));
        // The ChildContent lambda uses its own sequence numbers within the fragment it builds.
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content => content.AddContent(23, "DIAGNOSE")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<VeldelorMessageBox>(25);
        // The warning box exists only inside this card. The feedback reference is captured only
        // when the automatic card renders.
        builder.AddComponentReferenceCapture(26, box => _feedbackPasteFromClipboard = (VeldelorMessageBox)box);
        builder.CloseComponent();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "diag-links");
        // Each action link uses five sequences, here 30 to 34, so the separator uses 35 and the
        // next link uses 36 to 40.
        RenderActionLink(builder, 30, "LinkModeManualPaste", ShowManualPasteAlternative,
            "I do not want to give this web page access to my clipboard - paste manually");
        builder.AddContent(35, " ");
        RenderActionLink(builder, 36, "LinkModeFileUpload", ShowFileUploadAlternative,
            "I have the appointment as a file - upload .ics / .eml / .html / .txt file");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderManualPasteCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "section");
        builder.AddAttribute(42, "class", "diag-card");
        builder.AddAttribute(43, "data-test-id", "ManualPasteContent");
        builder.AddMarkupContent(44, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--success\">MANUAL</span><h3>Diagnose From Pasted Text</h3></div>");
        builder.AddMarkupContent(45, "<p class=\"diag-card__text\">Paste the full invite body below if clipboard access is not preferred.</p>");

        RenderInfoBox(builder, 46, "INSTRUCTIONS FOR MANUAL PASTE", ManualPasteInstructions);

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "editor-wrapper");
        builder.OpenComponent<TelerikEditor>(53);
        builder.AddComponentParameter(54, "Class", "diag-editor");
        // Value and ValueChanged together act as a manual two-way binding through
        // OnEditorValueChanged.
        builder.AddComponentParameter(55, "Value", EditorContent);
        builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, OnEditorValueChanged));
        builder.CloseComponent();
        // The watermark is a separate div drawn over the editor. It disappears as soon as the
        // editor reports content other than "<p></p>".
        if (IsEditorFieldEmpty())
        {
            builder.AddMarkupContent(57, "<div data-test-id=\"ManualPasteWatermarkTip\" class=\"editor-watermark\">Paste the calendar invite here</div>");
        }
        builder.CloseElement();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "diag-links");
        RenderActionLink(builder, 61, "LinkSwitchManualToAutomaticPaste", ShowPasteButtonAlternative,
            "Changed my mind, I want to use the automatic paste button instead");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFileUploadCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(66, "section");
        builder.AddAttribute(67, "class", "diag-card");
        builder.AddAttribute(68, "data-test-id", "FileUploadContent");
        builder.AddMarkupContent(69, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--warning\">FILE</span><h3>Diagnose From Uploaded File</h3></div>");
        builder.AddMarkupContent(70, "<p class=\"diag-card__text\">Upload appointment content as <strong>.ics</strong>, <strong>.eml</strong>, <strong>.htm</strong>, <strong>.html</strong> or <strong>.txt</strong>.</p>");

        builder.OpenComponent<TelerikDropZone>(71);
        builder.AddComponentParameter(72, "Id", "meetingDrop");
        builder.AddComponentParameter(73, "NoteText", "Add .ics / .eml / .htm / .html / .txt file");
        builder.AddComponentParameter(74, "Height", "150px");
        builder.AddComponentParameter(75, "Class", "diag-dropzone");
        builder.AddComponentParameter(76, "HintText", "Drag the file with your mouse here, or click Select files.");
        builder.CloseComponent();

        builder.OpenComponent<TelerikFileSelect>(78);
        builder.AddComponentParameter(79, "DropZoneId", "meetingDrop");
        builder.AddComponentParameter(80, "AllowedExtensions", _supportedFileExtensions);
        // Fires when files are chosen in the picker or dropped on the zone linked by DropZoneId
        // "meetingDrop".
        builder.AddComponentParameter(81, "OnSelect", EventCallback.Factory.Create<FileSelectEventArgs>(this, HandleFileSelected));
        builder.AddComponentParameter(82, "Multiple", false);
        builder.CloseComponent();

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "diag-links");
        RenderActionLink(builder, 86, "LinkSwitchFileUploadToAutomaticPaste", ShowPasteButtonAlternative,
            "Changed my mind, I want to use the automatic paste button instead");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderResultActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(91, "section");
        builder.AddAttribute(92, "class", "diag-card diag-card--result-actions");
        builder.AddMarkupContent(93, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--primary\">RESULTS</span><h3>Next Steps</h3></div>");
        builder.AddMarkupContent(94, "<p class=\"diag-card__text\">Want to test more invites? Reset and start over with a different appointment.</p>");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "diag-inline-actions");
        builder.OpenComponent<TelerikButton>(97);
        builder.AddComponentParameter(98, "ThemeColor", "tertiary");
        // Calls Reset directly, so the current mode is kept and its input card reappears empty.
        builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(content => content.AddContent(101, "Reset")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(103, "<p class=\"diag-card__text\">Did not match what you expected? Create a diagnostics file and send it to support.</p>");

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "diag-inline-actions");
        builder.OpenComponent<TelerikButton>(106);
        builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateZip));
        builder.AddAttribute(108, "ChildContent", (RenderFragment)(content => content.AddContent(109, "Create file")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(111, "<p class=\"diag-support-text\">You can send the file to <a href=\"mailto:support@helpdesk.example\">support@helpdesk.example</a>, and we will get back to you.</p>");

        // When details are hidden, "Show more" is offered. When they are shown, "Show less"
        // appears only if debug info exists, so after a failed match neither link is rendered.
        if (!_shouldShowDetails)
        {
            RenderActionLink(builder, 112, "LinkShowMore", DoShowDetails, "Show more...");
        }
        else if (!string.IsNullOrWhiteSpace(_debugInfoFromLastMatching))
        {
            RenderActionLink(builder, 117, "LinkShowLess", HideShowDetails, "Show less");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The preview renders the input as markup after passing it through FilterPreviewMarkup. The
    /// debug card follows only when the last match produced debug info.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder builder)
    {
        builder.OpenElement(122, "section");
        builder.AddAttribute(123, "data-test-id", "ContentPreview");
        builder.AddAttribute(124, "class", "diag-card");
        builder.AddMarkupContent(125, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--success\">DETAILS</span><h3>Preview Of Content</h3></div>");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "diag-pre diag-pre--html");
        // Clicks inside the previewed markup do not propagate to elements outside the preview.
        builder.AddEventStopPropagationAttribute(128, "onclick", true);
        builder.AddContent(129, (MarkupString)FilterPreviewMarkup(_appointmentContent));
        builder.CloseElement();
        builder.CloseElement();

        if (string.IsNullOrWhiteSpace(_debugInfoFromLastMatching))
        {
            return;
        }

        builder.OpenElement(130, "section");
        builder.AddAttribute(131, "data-test-id", "EvenMoreDetails");
        builder.AddAttribute(132, "class", "diag-card");
        builder.AddMarkupContent(133, "<div class=\"diag-card__header\"><span class=\"diag-card__badge diag-card__badge--warning\">DEBUG</span><h3>Matching Details</h3></div>");
        builder.AddMarkupContent(134, "<h4 class=\"diag-section-title\">Stripped Content</h4>");
        RenderPreformatted(builder, 135, _appointmentContentSimplified);
        builder.AddMarkupContent(140, "<h4 class=\"diag-section-title\">Matching Details</h4>");
        RenderPreformatted(builder, 141, _debugInfoFromLastMatching);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequences from sequence to sequence + 3, with the last one inside the child fragment.
    /// </summary>
    private static void RenderInfoBox(RenderTreeBuilder builder, int sequence, string headerText, string instructionsMarkup)
    {
        builder.OpenComponent<InfoBox>(sequence);
        builder.AddComponentParameter(sequence + 1, "HeaderText", headerText);
        builder.AddAttribute(sequence + 2, "ChildContent",
            (RenderFragment)(content => content.AddMarkupContent(sequence + 3, instructionsMarkup)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequences from sequence to sequence + 4. The javascript:void(0) href keeps the anchor
    /// from navigating, and because the handler is an EventCallback on this page, it re-renders
    /// after the click.
    /// </summary>
    private void RenderActionLink(RenderTreeBuilder builder, int sequence, string testId, Action onClick, string text)
    {
        builder.OpenElement(sequence, "a");
        builder.AddAttribute(sequence + 1, "data-test-id", testId);
        builder.AddAttribute(sequence + 2, "href", "javascript:void(0);");
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Rewrites the HTML with MimeKit's HtmlToHtml. It drops the listed tags along with their
    /// contents, writes end tags unchanged, and writes start tags without their attributes, then
    /// adds back only the attributes that pass the two checks below.
    /// </summary>
    private static string FilterPreviewMarkup(string html)
    {
        var converter = new HtmlToHtml
        {
            HtmlTagCallback = (ctx, writer) =>
            {
                if (ctx.TagId is HtmlTagId.Script or HtmlTagId.IFrame or HtmlTagId.Frame or HtmlTagId.FrameSet
                    or HtmlTagId.Object or HtmlTagId.Embed or HtmlTagId.Applet or HtmlTagId.Base
                    or HtmlTagId.Meta or HtmlTagId.Link)
                {
                    // Removing the start tag, the end tag and the inner content means, for
                    // example, that a script element leaves nothing behind at all.
                    ctx.DeleteTag = true;
                    ctx.DeleteEndTag = true;
                    ctx.SuppressInnerContent = true;
                    return;
                }

                if (ctx.IsEndTag)
                {
                    ctx.WriteTag(writer, false);
                    return;
                }

                // The false argument writes the tag without its attributes, so the loop below
                // decides which attributes are written.
                ctx.WriteTag(writer, false);
                foreach (var attribute in ctx.Attributes)
                {
                    // Any attribute whose name begins with "on" in any case, such as onclick or
                    // ONLOAD, is left out.
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Whitespace and control characters are removed before the prefix check. For
                    // example, "java\tscript:x" becomes "javascript:x" and is left out, while
                    // href="page.html" is written unchanged.
                    var compactValue = new string((attribute.Value ?? string.Empty)
                        .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
                    if (compactValue.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                        compactValue.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    writer.WriteAttribute(attribute);
                }
            }
        };

        return converter.Convert(html);
    }

    /// <summary>
    /// Puts the text in a pre element so that line breaks in the debug output stay as they are. It
    /// uses sequences from sequence to sequence + 3.
    /// </summary>
    private static void RenderPreformatted(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "diag-pre");
        builder.OpenElement(sequence + 2, "pre");
        // AddContent encodes the text, so any markup left in the simplified content or debug info
        // is shown literally.
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion
}
