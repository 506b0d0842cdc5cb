using Microsoft.AspNetCore.Components.Server.Circuits;

namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// Handles Blazor circuit connection events and notifies the ConnectionStateService accordingly.
    /// </summary>
    public class EventCircuitHandler : CircuitHandler
    {
        /// <summary>Tracks when connections are made and lost.</summary>
        private readonly ConnectionStateService _connectionStateService;


        /// <summary> 
        /// Constructs an instance of the <see cref="EventCircuitHandler" /> class. 
        /// </summary> 
        /// <param name="connectionStateService"> 
        /// The connection state service which tracks when connections are made and lost. 
        /// </param> 
        public EventCircuitHandler(ConnectionStateService connectionStateService) { 
            // Subscribers only hear these events if they resolve the same ConnectionStateService
            // instance this handler receives, so its DI lifetime decides who is notified.
            _connectionStateService = connectionStateService; 
        }

        /// <summary>
        /// Event handler for when an existing Blazor SignalR (WebSocket) connection to the client is re-established due to user network
        /// availablility. Notifies the ConnectionStateService.
        /// </summary>
        /// <param name="circuit">The Blazor circuit object associated with the connection.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A completed task.</returns>
        public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // The service invokes subscribers synchronously, so a slow or throwing subscriber
            // delays or fails this callback.
            _connectionStateService.RaiseConnected();
            return Task.CompletedTask;
        }


        /// <summary>
        /// Event handler for when an existing Blazor SignalR (WebSocket) connection to the client is lost due to user network
        /// failiure. Notifies the ConnectionStateService.
        /// </summary>
        /// <param name="circuit">The Blazor circuit object associated with the connection.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A completed task.</returns>
        public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
        {
            // Same synchronous dispatch as above. A subscriber that throws here stops later
            // subscribers from being notified.
            _connectionStateService.RaiseDisconnected();
            return Task.CompletedTask;
        }
    }
}
