namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// Service for managing connection state events.
    /// </summary>
    public class ConnectionStateService
    {
        /// <summary>
        /// Event triggered when the connection is restored.
        /// </summary>
        public event Action? OnConnected;

        /// <summary>
        /// Event triggered when the connection is lost.
        /// </summary>
        public event Action? OnDisconnected;


        /// <summary>
        /// Raises the OnConnected event.
        /// </summary>
        public void RaiseConnected() => OnConnected?.Invoke();


        /// <summary>
        /// Raises the OnDisconnected event.
        /// </summary>
        public void RaiseDisconnected() => OnDisconnected?.Invoke();
    }
}
