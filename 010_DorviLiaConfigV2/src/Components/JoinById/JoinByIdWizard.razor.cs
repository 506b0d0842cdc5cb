/*
 * Builds a Join by ID setup inside a shared FullConfig through a step wizard. Step changes go
 * through HandleStepChanged: moves back are always allowed, and moves forward must first pass a
 * check on the step being left. Finishing adds the wizard's own GraphConnection to the config if
 * its Id is not already there, then hands the config to the parent's callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models.V2;
using Exception = System.Exception;
using DorviLia.ConfigV2.Components.BaseComponents;
using DorviLia.ConfigV2.Components.Graph;
using Telerik.Blazor.Components;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Core.Library;

namespace DorviLia.ConfigV2.Components.JoinById
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class JoinByIdWizard : ComponentBase
    {
        /// <summary>
        /// Owned by this component and added to Config.GraphConnections only on finish, but its Id
        /// is already copied into the Join by ID settings after each render.
        /// </summary>
        private readonly GraphConnection _graphConnectionConfig = new();
        private VeldelorMessageBox? _messageBox;
        private CalendarWizardStep? _calendarWizardStep;
        private int _stepIndex { get; set; }

        // External reference to your shared config object
        [Parameter, EditorRequired] public FullConfig Config { get; set; } = null!;

        [Parameter] public EventCallback<FullConfig> OnWizardFinished { get; set; }

        [Inject] private ILogger<JoinByIdWizard> Logger { get; set; } = null!;

        /// <summary>
        /// Runs after every render, not just the first, so the stored Id is rewritten each time.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            // Store the Id of the GraphConnection that has been configured at this step.
            Config.JoinById.GraphConnectionId = _graphConnectionConfig.Id;

            base.OnAfterRender(firstRender);
        }

        private async Task HandleStepChanged(int arg)
        {
            // A move back, for example from step 2 to step 1, skips all validation.
            if (_stepIndex > arg)
            {
                _stepIndex = arg;
                return;
            }

            // The check is for the step being left, not the target. Steps above 1 have no check.
            switch (_stepIndex)
            {
                case 0:
                    // Validate the calendar step before moving to the next step
                    bool isValid = await ValidateCalendarStep();
                    if (!isValid) return;
                    break;
                case 1:
                    if (!Config.JoinById.JoinByIdGroups.Any())
                    {
                        _messageBox?.ShowWarning("You need to select at least one Join by ID group to continue.");
                        return;
                    }
                    break;
            }

            // Allow the step change
            _stepIndex = arg;
        }

        private async Task HandleWizardFinished()
        {
            // Add the GraphConnection to the config if it doesn't already exist
            if (!Config.GraphConnections.Exists((graphConnection) => graphConnection.Id == _graphConnectionConfig.Id))
            {
                Config.GraphConnections.Add(_graphConnectionConfig);
            }
            await OnWizardFinished.InvokeAsync(Config);
        }

        private async Task<bool> ValidateCalendarStep()
        {
            // If the calendar step has not been rendered, the wizard cannot advance.
            if (_calendarWizardStep == null) return false;

            bool isValid = await _calendarWizardStep.Validate();
            if (!isValid) return false;

            return true;
        }
    }
}
