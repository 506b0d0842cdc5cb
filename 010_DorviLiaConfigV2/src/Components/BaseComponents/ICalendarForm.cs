namespace DorviLia.ConfigV2.Components.BaseComponents;

/// <summary>
/// A calendar connection form that a wizard step validates before it moves on.
/// </summary>
public interface ICalendarForm
{
    Task<bool> ValidateForm();
}
