using System.Threading;
using DorviLia.Appliance.Core.Library.Config.Dashboard;

namespace DorviLia.Appliance.Core.Library.Metrics
{
	/// <summary>
	/// Keeps the most recent calendar sync runs in memory, keyed by an increasing iteration number.
	/// It also tracks which runs changed since the last save.
	/// </summary>
	public class CalendarSyncMetrics
	{
		/// <summary>
		/// Whether the metrics are collected or not. If not, all functions will return immediately. <br />
		/// Because of multithreaded access, it can be set by a separate thread
		/// (when no commit job is running, to allow committing to the database) or when starting a restart
		/// to avoid race conditions.
		/// </summary>
		public bool Enabled { get; set; } = true;

		private readonly Lock _lock = new();

		/// <summary>
		/// Upper limit on stored iterations. Older ones are pruned whenever a new iteration starts.
		/// </summary>
		private const int _maxIterationsInMemory = 10;

		/// <summary>
		/// Starts at 0, so the first run is iteration 1. Before that, update and finish calls find
		/// no entry and do nothing.
		/// </summary>
		private int _currentIteration;
		private Dictionary<int, CalendarSyncIterationMetrics> _calendarSyncIterationMetrics = new();

		/// <summary>
		/// The HashSet is accessed by one function that is called by one thread (<see cref="DbCalendarSyncMetricsRepository.PeriodicBulkInsertAsync"/>),
		/// and two functions that are called by another thread (<see cref="MachinesController.CalendarSyncStatus"/> and <see cref="StartNewIteration"/>)
		/// that have to be synchronized.<br />
		/// The first function is a copy operation that creates a copy of the HashSet for a background service to use.
		/// This ensures that iterations are never updated by two or more threads simultaneously, allowing for cleaner code that does not have to synchronize these updates.<br />
		/// The second and third functions are additions to the HashSet. To avoid synchronizing to ALL of them,
		/// we synchronize the first function, which will access the HashSet afterwards without causing a race condition,
		/// and synchronize the latter two. This doesn't cause performance issues as these functions are far more rare.
		/// </summary>
		private HashSet<int> _calendarSyncIterationsToSave = new();

		/// <summary>
		/// Drains the pending set under the lock, so each change is handed out once. Ids already
		/// pruned from memory are skipped. The returned objects are the live instances.
		/// </summary>
		public List<CalendarSyncIterationMetrics> GetCalendarSyncIterationMetricsToSave()
		{
			lock (_lock)
			{
				List<int> iterationsToSaveToDb = _calendarSyncIterationsToSave.ToList();
				_calendarSyncIterationsToSave.Clear();

				List<CalendarSyncIterationMetrics> metrics = new();
				foreach (int iterationToSaveToDb in iterationsToSaveToDb)
				{
					if (_calendarSyncIterationMetrics.TryGetValue(iterationToSaveToDb, out CalendarSyncIterationMetrics curMetric))
					{
						metrics.Add(curMetric);
					}
				}

				return metrics;
			}
		}


		/// <summary>
		/// Should be called exactly once per run of the Calendar Sync
		/// </summary>
		/// <param name="application">The application associated with this run.</param>
		/// <param name="totalCalendars">The amount of calendars associated with this run.</param>
		public void StartNewIteration(CalendarSyncApplication application, int totalCalendars)
		{
			// has to be executed BEFORE locking, otherwise race condition can occur
			if (!Enabled)
			{
				return;
			}

			lock (_lock)
			{
				// Closes the previous run before the number moves on, so its EndTime gets set even
				// if FinishCurrentIteration was never called.
				SetCurrentIterationEnded();

				// increase and add new iteration
				_currentIteration++;
				// The number only ever grows, so this key is always new.
				_calendarSyncIterationMetrics.TryAdd(_currentIteration, new CalendarSyncIterationMetrics()
				{
					Application = application.ToString(),
					StartTime = DateTimeOffset.UtcNow,
					TotalCalendars = totalCalendars
				});

				_calendarSyncIterationsToSave.Add(_currentIteration);

				// Pruning runs after the add. The limit is therefore checked against the count
				// that includes the new run.
				DeleteOldIterations();
			}
		}

		/// <summary>
		/// The caller must hold _lock. The ??= keeps the first end time when a run is closed twice.
		/// </summary>
		private void SetCurrentIterationEnded()
		{
			// end the last iteration, if not already done
			if (_calendarSyncIterationMetrics.TryGetValue(_currentIteration, out CalendarSyncIterationMetrics lastIteration))
			{
				lastIteration.EndTime ??= DateTimeOffset.UtcNow;
				// if a new iteration was added, the last iteration is recorded in the database...
				_calendarSyncIterationsToSave.Add(_currentIteration);
			}
		}

		/// <summary>
		/// Should be called at least at the end of each processing run. Otherwise, one of these things will be the case...
		/// (a) The last iteration was not finished, but the logging period is too long for next logging. 
		/// Iteration not recorded fully for the last logging, then the iteration is restarted after the logging.
		/// (b) Another iteration is already running. Then the last iteration is automatically set to ended in <see cref="StartNewIteration"/>.
		/// </summary>
		public void FinishCurrentIteration()
		{
			if (!Enabled)
			{
				return;
			}

			lock (_lock)
			{
				SetCurrentIterationEnded();
			}
		}

		/// <summary>
		/// Does nothing before the first StartNewIteration. A successful update marks the iteration
		/// to be saved again.
		/// </summary>
		public void UpdateCurrentIteration(Action<CalendarSyncIterationMetrics> update)
		{
			if (!Enabled)
			{
				return;
			}

			lock (_lock)
			{
				if (_calendarSyncIterationMetrics.TryGetValue(_currentIteration, out CalendarSyncIterationMetrics metric))
				{
					update.Invoke(metric);
					_calendarSyncIterationsToSave.Add(_currentIteration);
				}
			}
		}


		private void DeleteOldIterations()
		{
			// Example: at iteration 11 the count is 11. Iteration 1 is removed, then removing 0
			// fails and the loop stops, leaving 10.
			if (_calendarSyncIterationMetrics.Count > _maxIterationsInMemory)
			{
				// the iterations will start deleting from index iteration - _maxIterationsInMemory, then n-1, and so on - until reaching 
				// the maximum amount when its removal is not successful, i. e. the iteration does not exist anymore
				for (int i = _currentIteration - _maxIterationsInMemory; _calendarSyncIterationMetrics.Remove(i); i--)
				{ }
			}
		}
	}
}
