/*
 * Returns a continuation that completes whether the task succeeds, faults or is cancelled.
 */
namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class TaskExtensions
{
    public static Task IgnoreExceptions(this Task task)
    {
        return task.ContinueWith(delegate
        {
        });
    }
}
