/*
 * Runs a sequence of asynchronous operations with at most maxConcurrency of them in flight at
 * once. Each overload starts tasks one by one. When the active count reaches the limit, it waits
 * for any one to finish before starting the next. Results come back in start order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.ConferenceControl.Extensions
{
    public static class TaskExtensions
    {
        public static async Task<TResult[]> WhenAll<TResult>(this IEnumerable<Func<Task<TResult>>> createTasks, int maxConcurrency)
        {
            var allTasks = new List<Task<TResult>>(createTasks.Count());
            var activeTasks = new List<Task<TResult>>(maxConcurrency);

            foreach (var createTask in createTasks)
            {
                var task = createTask();
                activeTasks.Add(task);
                allTasks.Add(task);
                if (activeTasks.Count >= maxConcurrency)
                {
                    // WhenAny does not throw for a faulted task, so failures surface from the
                    // final WhenAll. Example: with limit 2 and five operations, the third starts
                    // only after one of the first two completes.
                    var doneTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(doneTask);
                }
            }

            return await Task.WhenAll(allTasks);
        }

        public static async Task<TResult[]> WhenAll<TResult>(this IEnumerable<TResult> items, int maxConcurrency, Func<TResult, Task<TResult>> createTask)
        {
            var allTasks = new List<Task<TResult>>(items.Count());
            var activeTasks = new List<Task<TResult>>(maxConcurrency);

            foreach (var item in items)
            {
                var task = createTask(item);
                allTasks.Add(task);
                activeTasks.Add(task);
                if (activeTasks.Count >= maxConcurrency)
                {
                    var doneTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(doneTask);
                }
            }

            return await Task.WhenAll(allTasks);
        }
    }
}
