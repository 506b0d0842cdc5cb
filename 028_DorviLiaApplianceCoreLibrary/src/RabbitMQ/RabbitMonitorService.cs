using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.RabbitMQ;

/// <summary>
/// Implements a background service which will stop the application in case RabbitMQ connection cannot be  established for some time.
/// </summary>
public class RabbitMonitorService : BackgroundService
{
	private IRabbitClient _rabbitClient;
	private IHostApplicationLifetime _lifetime;
	private ILogger<RabbitMonitorService> _logger;
	private bool _stopApplicationOnFailure;
	private readonly TimeSpan _checkInterval;
	private readonly TimeSpan _maxDownTime;

	private DateTime _lastConnectionSeen;
	private bool _connectionFailureRegistered;
	private bool _subscriptionFailureRegistered;

	/// <param name="checkInterval">How often the monitor should check the status of connection and subscriptions</param>
	/// <param name="maxDownTime">How long connection and subscriptions are allowed to be down before stopping the application</param>
	/// <param name="stopApplicationOnFailure">If true, StopApplication will be called when required, otherwise only log an error</param>
	public RabbitMonitorService(IRabbitClient rabbitClient, 
		IHostApplicationLifetime lifetime, 
		ILogger<RabbitMonitorService> logger, 
		bool stopApplicationOnFailure = false, 
		TimeSpan? checkInterval = null,
		TimeSpan? maxDownTime = null)
	{
		_rabbitClient = rabbitClient;
		_lifetime = lifetime;
		_logger = logger;
		_stopApplicationOnFailure = stopApplicationOnFailure;
		// Optional parameters
		_checkInterval = checkInterval ?? TimeSpan.FromSeconds(5);
		// With the defaults, checks run every 5 s. An outage is reported on the first check after
		// 180 s, so up to about 185 s after it starts.
		_maxDownTime = maxDownTime ?? TimeSpan.FromMinutes(3);

		// Set at construction, so a connection that never opens gets the full _maxDownTime grace
		// period before it counts as down.
		_lastConnectionSeen = DateTime.UtcNow;
	}

	protected override Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
	{
		return RunMonitorLoop(stoppingToken);
	}

	/// <summary>
	/// The loop ends on cancellation, or after StopApplication when _stopApplicationOnFailure is
	/// set. A cancelled delay is swallowed, and the while condition then exits the loop. Any other
	/// exception is logged and the next check still runs.
	/// </summary>
	private async Task RunMonitorLoop(System.Threading.CancellationToken stoppingToken)
	{
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				await Task.Delay(_checkInterval, stoppingToken);

				DateTime now = DateTime.UtcNow;

				// Update last time connection was seen active
				bool isConnectionOpen = _rabbitClient.ConnectionIsOpen;
				if (isConnectionOpen)
					_lastConnectionSeen = now;

				// Check subscription state
				RabbitSubscriptionState? subWithLongestUnregisteredTime = _rabbitClient.GetSubscriptions()
					.Where(sub => sub.UnregisteredSince.HasValue)
					.OrderBy(sub => sub.UnregisteredSince)
					.FirstOrDefault();

				// Both conditions need more than _maxDownTime of continuous failure. The
				// connection is measured from the last check that saw it open.
				bool connectionIsDown = !isConnectionOpen && (now - _lastConnectionSeen) > _maxDownTime;
				// The longest unregistered subscription has been unregistered for longer than max down time
				bool subscriptionIsUnregistered = subWithLongestUnregisteredTime?.UnregisteredSince?.Add(_maxDownTime) < now;

				// Handle connection which has been down longer than max allowed down time
				if (connectionIsDown && !_connectionFailureRegistered)
				{
					_connectionFailureRegistered = true;
					_logger.JalviviaError(message: $"RabbitMQ connection has been down for {(now - _lastConnectionSeen).TotalSeconds} seconds.");
				}
				else if (_connectionFailureRegistered && isConnectionOpen)
				{
					_connectionFailureRegistered = false;
					_logger.JalviviaInformation("RabbitMQ connection is back up.");
				}

				// Handle consumer subscriptions which have been failing longer than max allowed down time
				if (subscriptionIsUnregistered && !_subscriptionFailureRegistered)
				{
					_subscriptionFailureRegistered = true;
					_logger.JalviviaError(message: $"RabbitMQ consumer for queue '{subWithLongestUnregisteredTime!.QueueName}' has been unregistered for more than {_maxDownTime.TotalSeconds} seconds.");
				}
				else if (_subscriptionFailureRegistered && subWithLongestUnregisteredTime == null)
				{
					_subscriptionFailureRegistered = false;
					_logger.JalviviaInformation("RabbitMQ consumer subscriptions are registered again.");
				}

				// Handle the states that connection or subscriptions are down
				if ((connectionIsDown || subscriptionIsUnregistered) && _stopApplicationOnFailure)
				{
					_logger.JalviviaCritical(message: "RabbitMQ connection or consumer subscription failed to recover. Stopping application...");
					_lifetime.StopApplication();
					break;
				}
			}
			catch (TaskCanceledException) { }
			catch (Exception ex)
			{
				_logger.JalviviaError(ex, "An error occurred while monitoring RabbitMQ connection and consumer subscriptions");
			}
		}
	}
}
