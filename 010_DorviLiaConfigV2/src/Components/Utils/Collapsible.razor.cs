/*
 * Renders a card whose header toggles a body in and out with a vertical reveal animation, and
 * keeps the open or closed choice in the browser's localStorage. LoadState runs during
 * initialization and sets _expanded from the stored value or from DefaultExpanded. After the first
 * render, the captured animation container is shown or hidden to match. Each header click flips
 * _expanded, drives the container, then calls SaveState. LoadState and SaveState build the same
 * key from the component name, the current URI and Title, so they must stay in step, and two
 * instances with the same Title on one URI share a stored state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorviLia.Core.Library.Log.ModernLog;
using System.Text.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class Collapsible : ComponentBase
    {
        [Inject] private ILogger<Collapsible> Logger { get; set; } = default!;
        [Inject] IJSRuntime JsRuntime { get; set; } = default!;
        [Inject] NavigationManager NavManager { get; set; } = default!;

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public bool DefaultExpanded { get; set; } = true;

        [Parameter]
        public RenderFragment? Content { get; set; }

        [Parameter]
        public RenderFragment? HeaderContent { get; set; }

        [Parameter]
        public Telerik.SvgIcons.ISvgIcon? Icon { get; set; }

        /// <summary>
        /// Starts true and is replaced by LoadState; because OnInitializedAsync awaits JS interop,
        /// a render can happen with this starting value before the stored one arrives.
        /// </summary>
        private bool _expanded = true;
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it stays null until the first
        /// render has finished.
        /// </summary>
        private TelerikAnimationContainer? AnimationContainerRef { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the renderer can match frames between
            // renders; new frames need new unique numbers rather than renumbering these.
            builder.OpenComponent<TelerikCard>(0);
            builder.AddComponentParameter(1, "Class", "veldelor-card veldelor-card--secondary");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(3);
                card.AddComponentParameter(4, "Class", "k-hbox justify-space-between");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenElement(6, "div");
                    header.AddAttribute(7, "class", "collapsible-header");

                    header.OpenElement(8, "div");
                    header.AddAttribute(9, "class", "collapsible-header__toggle show-hand");
                    header.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
                    header.OpenComponent<ExpandIcon>(11);
                    header.AddComponentParameter(12, "Expanded", _expanded);
                    header.CloseComponent();
                    header.CloseElement();

                    header.AddMarkupContent(13, "\n\n      ");

                    header.OpenElement(14, "div");
                    header.AddAttribute(15, "class", "collapsible-header__title show-hand");
                    header.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
                    if (Icon != null)
                    {
                        header.OpenComponent<TelerikSvgIcon>(17);
                        header.AddComponentParameter(18, "Icon", Icon);
                        header.AddComponentParameter(19, "Class", "collapsible-header__icon");
                        header.CloseComponent();
                    }
                    header.OpenComponent<CardTitle>(20);
                    header.AddAttribute(21, "ChildContent", (RenderFragment)(title => title.AddContent(22, Title)));
                    header.CloseComponent();
                    header.CloseElement();

                    if (HeaderContent != null)
                    {
                        header.OpenElement(23, "div");
                        header.AddAttribute(24, "class", "collapsible-header__actions");
                        // Stops clicks inside HeaderContent from bubbling further up the DOM, so
                        // controls placed there act on their own.
                        header.AddEventStopPropagationAttribute(25, "onclick", true);
                        header.AddContent(26, HeaderContent);
                        header.CloseElement();
                    }

                    header.CloseElement();
                }));
                card.CloseComponent();

                card.AddMarkupContent(27, "\n  ");

                card.OpenComponent<TelerikAnimationContainer>(28);
                card.AddComponentParameter(29, "AnimationDuration", 300);
                card.AddComponentParameter(30, "AnimationType", AnimationType.RevealVertical);
                card.AddComponentParameter(31, "ParentInlineStyle", "display: block; position: relative;");
                card.AddAttribute(32, "ChildContent", (RenderFragment)(container =>
                {
                    container.OpenComponent<CardBody>(33);
                    container.AddAttribute(34, "ChildContent", (RenderFragment)(body => body.AddContent(35, Content)));
                    container.CloseComponent();
                }));
                // Captures the container instance so UpdateAnimationContainer can call ShowAsync
                // and HideAsync on it directly.
                card.AddComponentReferenceCapture(36, value => AnimationContainerRef = (TelerikAnimationContainer)value);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await LoadState();
            await base.OnInitializedAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The component reference exists only after rendering, so the first sync of the
            // container with _expanded happens here rather than in OnInitializedAsync.
            if (firstRender)
            {
                await UpdateAnimationContainer();
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        private async Task ToggleAsync()
        {
            // Flips first so the animation and the stored value both use the new state; e.g. true
            // becomes false, the container hides, and false is written.
            _expanded = !_expanded;
            await UpdateAnimationContainer();
            await SaveState();
        }

        private async Task UpdateAnimationContainer()
        {
            // Returns without effect before the first render has captured the reference.
            if (AnimationContainerRef == null)
            {
                return;
            }

            if (_expanded)
            {
                await AnimationContainerRef.ShowAsync();
            }
            else
            {
                await AnimationContainerRef.HideAsync();
            }
        }

        private async Task LoadState()
        {
            // Uses the full absolute URI, so the same page under a different query string keeps
            // its own state; a null NavManager leaves that part of the key empty.
            string key = $"{nameof(Collapsible)}:{NavManager?.Uri}:{Title}";
            try
            {
                var state = await JsRuntime.InvokeAsync<string?>("localStorage.getItem", key);
                if (TryParseStoredState(state, out var expanded))
                {
                    _expanded = expanded;
                }
                else
                {
                    _expanded = DefaultExpanded;
                }
            }
            catch (Exception ex)
            {
                // Any interop failure is logged at debug level and the default is used, so the
                // component still renders.
                Logger.JalviviaDebug($"Failed to load state for collapsible: {ex.Message}");
                _expanded = DefaultExpanded;
            }
        }

        private async Task SaveState()
        {
            string key = $"{nameof(Collapsible)}:{NavManager?.Uri}:{Title}";
            try
            {
                // A bool serializes to the text true or false, which TryParseStoredState reads
                // back.
                await JsRuntime.InvokeVoidAsync("localStorage.setItem", key, JsonSerializer.Serialize(_expanded));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the on-screen state keeps the new value.
                Logger.JalviviaDebug($"Failed to save state for collapsible: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for null, empty or whitespace input, leaving expanded false. bool.TryParse
        /// handles the form SaveState writes and other casings such as "True"; anything it rejects
        /// is tried once more as JSON, and a JsonException means the value is unusable, so "yes"
        /// returns false and the caller falls back to DefaultExpanded.
        /// </summary>
        private static bool TryParseStoredState(string? state, out bool expanded)
        {
            expanded = false;
            if (string.IsNullOrWhiteSpace(state))
            {
                return false;
            }

            if (bool.TryParse(state, out expanded))
            {
                return true;
            }

            try
            {
                expanded = JsonSerializer.Deserialize<bool>(state);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
