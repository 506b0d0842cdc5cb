/*
 * Holds the state of a message box that parent code drives through public methods. Each Show
 * method first calls Clear, which resets every field to its default, then sets the lines, severity
 * and flags for its kind and calls StateHasChanged to rerender. Severity is kept as a string such
 * as "success", "warning", "error" or "neutral". Clear empties both the plain lines and the
 * validation results, so each call leaves only what it set.
 */
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class VeldelorMessageBox : ComponentBase
    {
        [Parameter]
        public string Width { get; set; } = "100%";


        private List<string> _messageLines = [];
        private string? _headerText = null;
        /// <summary>
        /// Information messages rely on this default, since ShowInformation sets no severity of its
        /// own.
        /// </summary>
        private string _severity = "info";
        private bool _showSpinner = false;
        private bool _showDismiss = false;
        private bool _isFooter = false;

        [Inject]
        private ILogger<VeldelorMessageBox> logger { get; set; }

        List<ValidationResult>? _validationResults = [];




        public void Clear()
        {
            _validationResults = [];
            _messageLines = [];
            _headerText = null;
            _severity = "info";
            _showSpinner = false;
            _showDismiss = false;
            _isFooter = false;
            StateHasChanged();
        }





        public void ShowSuccess(string message)
        {
            ShowSuccess([message]);
        }

        /// <summary>
        /// The caller's list is stored itself, not copied, so later changes to it appear on the
        /// next render.
        /// </summary>
        public void ShowSuccess(List<string> messages)
        {
            Clear();
            _messageLines = messages;
            _severity = "success";
            StateHasChanged();
        }


        public void ShowInformation(string message)
        {
            ShowInformation([message]);
        }


        public void ShowInformation(List<string> messages)
        {
            Clear();
            _messageLines = messages;
            StateHasChanged();
        }


        public void ShowWarning(string message)
        {
            ShowWarning([message]);
        }


        public void ShowWarning(List<string> messages)
        {
            Clear();
            _messageLines = messages;
            _severity = "warning";
            StateHasChanged();
        }


        public void ShowError(string message, string header = "", bool showDismiss = true, bool closeButtonVisible = true, bool suppressLog = false, bool isFooter = false)
        {
            ShowError([message], header, showDismiss, closeButtonVisible, suppressLog, isFooter);
        }


        /// <summary>
        /// closeButtonVisible is another name for showDismiss; the error is logged unless suppressLog,
        /// and isFooter shows the box in its footer style.
        /// </summary>
        public void ShowError(List<string> messages, string header = "", bool showDismiss = true, bool closeButtonVisible = true, bool suppressLog = false, bool isFooter = false)
        {
            Clear();
            _messageLines = messages;
            // An empty header is stored as "" rather than the null that Clear sets.
            _headerText = header;
            _severity = "error";
            // Dismiss shows only when both flags are true: showDismiss true with
            // closeButtonVisible false gives no dismiss.
            _showDismiss = showDismiss && closeButtonVisible;
            _isFooter = isFooter;
            if (!suppressLog)
            {
                // Messages are joined with single spaces, so ["Save failed", "Retry"] is logged as
                // "Save failed Retry".
                logger.LogWarning("Error shown to the user: {Messages}", string.Join(" ", messages));
            }
            StateHasChanged();
        }


        public void ShowLoading(string message)
        {
            ShowLoading([message]);
        }


        public void ShowLoading(List<string> messages)
        {
            Clear();
            _messageLines = messages;
            _severity = "neutral";
            // Loading is the only state that turns the spinner on.
            _showSpinner = true;
            StateHasChanged();
        }


        public void ShowValidationFeedback(List<ValidationResult>? validationResults)
        {
            Clear();
            // A null argument becomes an empty list, so the results field is not null after this
            // call.
            _validationResults = validationResults ?? [];
            _severity = "error";
            StateHasChanged();
        }
    }
}
