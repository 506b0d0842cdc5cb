/*
 * Wraps a caller's cancellation token in a linked source that also cancels itself after a fixed
 * runtime, and records why cancellation happened: the parent was cancelled, the timer ran out, or
 * a reason was given to a manual cancel. The collection keeps handlers under string ids so another
 * caller can cancel one by id. Each handler leaves the collection once its token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorviLia.Appliance.Core.Library.Helpers
{
    public class LinkedExpiryingCancellationtokenHandler
    {
        private readonly CancellationTokenSource _linkedCts;
        private readonly TimeSpan _maxRuntime;
        private readonly DateTime _expiryTime;
        private CancellationTokenRegistration _linkedTokenRegistration;
        public LinkedExpiryingCancellationtokenHandler(CancellationToken parentCancellationToken, TimeSpan autoCancelAfter)
        {
            _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(parentCancellationToken);
            _maxRuntime = autoCancelAfter;
            // The expiry moment is kept apart from the timer so the cancel callback can compare
            // against it and tell a timer expiry from a parent cancel.
            _expiryTime = DateTime.UtcNow.Add(_maxRuntime);

            // Registered before CancelAfter starts the timer, so the callback is in place however
            // soon cancellation comes; if the parent is already cancelled, the linked source
            // starts cancelled and the callback runs during this call.
            _linkedTokenRegistration = _linkedCts.Token.Register(LinkedTokenWasCancelledEventHandler);
            _linkedCts.CancelAfter(_maxRuntime);
        }

        private string _cancellationReason = null;

        /// <summary>
        /// Runs when the linked token is cancelled, whichever of the three routes caused it.
        /// </summary>
        private void LinkedTokenWasCancelledEventHandler()
        {
            // A reason already set by ManualCancellation is kept as it is.
            if (_cancellationReason == null)
            {
                // More than one second left before expiry means the timer has not fired, so the
                // parent is named as the cause; e.g. with a 30 s runtime and a parent cancel after
                // 10 s, about 20 s remain and the reason is "ParentCancelled".
                if ((ulong)(_expiryTime - DateTime.UtcNow).TotalSeconds > 1)
                {
                    _cancellationReason = "ParentCancelled";
                }
                else
                {
                    _cancellationReason = "LinkedExpired";
                }
            }
            _linkedTokenRegistration.Unregister();
        }

        public void ManualCancellation(string cancellationReason)
        {
            // Set before Cancel because Cancel runs the registered callback on this thread, and
            // the callback then finds a reason already present and keeps it.
            _cancellationReason = cancellationReason;
            _linkedCts.Cancel();
        }

        public bool ShouldStop()
        {
            return _linkedCts.Token.IsCancellationRequested;
        }

        public bool CanContinue()
        {
            return !_linkedCts.Token.IsCancellationRequested;
        }

        public CancellationToken LinkedCancellationToken
        {
            get => _linkedCts.Token;
        }

        public DateTime ExpiryTime => _expiryTime;

        public TimeSpan MaxRunTime => _maxRuntime;

        public string ReasonForCancellation => _cancellationReason;
    }

    public class LinkedExpiryingCancellationtokenHandlerCollection
    {
        private readonly object _handlersLock = new object();
        private readonly List<LinkedExpiryingCancellationtokenHandlerItem> _handlers = new();

        public LinkedExpiryingCancellationtokenHandler CreateAndAdd(string uniqueId, CancellationToken parentCancellationToken, TimeSpan autoCancelAfter)
        {
            var handler = new LinkedExpiryingCancellationtokenHandler(parentCancellationToken, autoCancelAfter);

            var item = new LinkedExpiryingCancellationtokenHandlerItem { UniqueId = uniqueId, Handler = handler };
            // The item is added before the removal callback is registered, so for an already
            // cancelled token, whose callback runs inside Register, the item is there to be
            // removed.
            lock (_handlersLock)
            {
                _handlers.Add(item);
            }

            // Register fires when the token is cancelled, so the item is removed from the collection at that point.
            item.Registration = handler.LinkedCancellationToken.Register(() => ItemHasBeenCancelled(uniqueId));

            return handler;
        }

        /// <summary>
        /// Looks the item up by id again; with duplicate ids, the first item added under that id is
        /// the one removed.
        /// </summary>
        private void ItemHasBeenCancelled(string uniqueId)
        {
            var item = TryGet(uniqueId);
            if (item != null)
            {
                lock (_handlersLock)
                {
                    _handlers.Remove(item);
                }

                item.Registration.Unregister();
            }
        }

        /// <summary>
        /// Does nothing for an unknown or already removed id; otherwise the given text becomes the
        /// handler's reason.
        /// </summary>
        public void TryManualCancel(string uniqueId, string cancellationReason)
        {
            var item = TryGet(uniqueId);
            if (item != null)
            {
                item.Handler.ManualCancellation(cancellationReason);
            }
        }

        public bool Exists(string uniqueId)
        {
            return TryGet(uniqueId) != null;
        }

        private LinkedExpiryingCancellationtokenHandlerItem TryGet(string uniqueId)
        {
            // Every read of the list takes the same lock that guards Add and Remove.
            lock (_handlersLock)
            {
                return _handlers.Find((LinkedExpiryingCancellationtokenHandlerItem x) => x.UniqueId == uniqueId);
            }

        }

        private class LinkedExpiryingCancellationtokenHandlerItem
        {
            public string UniqueId { get; set; }
            public LinkedExpiryingCancellationtokenHandler Handler { get; set; }
            public CancellationTokenRegistration Registration { get; set; }
        }
    }
}
