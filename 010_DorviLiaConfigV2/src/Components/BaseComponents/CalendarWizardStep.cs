/*
 * Base class for calendar wizard steps. Validate passes at once when an existing connection was
 * picked; otherwise it defers to the form a subclass assigns, and fails if no form was assigned.
 */
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.BaseComponents;

public abstract class CalendarWizardStep : ComponentBase
{
    protected ICalendarForm _calendarForm;
    protected bool _hasSelectedExistingConnection;
    protected bool _hasConfiguredConnection;


    public async Task<bool> Validate()
    {
        if (_hasSelectedExistingConnection)
        {
            return true;
        }

        if (_calendarForm == null)
        {
            return false;
        }

        var isValid = await _calendarForm.ValidateForm();

        return isValid;
    }
}
