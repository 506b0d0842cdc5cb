/*
 * Maps error messages to critical-issue descriptions by substring match against a fixed table. The
 * device-error and join-by-id overloads project their ErrorMessage values and delegate to the
 * string overload.
 */
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Core.Library;

namespace DorviLia.ConfigV2.Helpers;

public class ErrorSeverityClassifier
{
    private List<(string errorContains, string issueDescription)> _criticalErrors = new()
    {
        ("AADSTS7000222", "Graph client secret is expired")
    };

    public List<string> GetCriticalErrors(List<string> errors)
    {
        var issuesFound = new List<string>();
        foreach(var error in errors)
        {
            foreach (var errorCriterion in _criticalErrors)
            {
                // Comparing with true makes a null message count as no match instead of throwing;
                // matching is ordinal and case-sensitive, as string.Contains(string) is.
                if (error?.Contains(errorCriterion.errorContains) == true)
                {
                    issuesFound.AddIfNotContains(errorCriterion.issueDescription);
                }
            }
        }
        return issuesFound;
    }

    public List<string> GetCriticalErrors(List<DeviceErrorViewModel> errors)
    {
        return GetCriticalErrors(errors
            .Select(x => x.ErrorMessage)
            .ToList());
    }

    public List<string> GetCriticalErrors(List<JoinByIdError> errors)
    {
        return GetCriticalErrors(errors
            .Select(x => x.ErrorMessage)
            .ToList());
    }
}
