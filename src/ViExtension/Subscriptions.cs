/*
 * Keeps message handlers in a two-level concurrent map, from message-type GUID to subscriber id to
 * Subscription, so the hub can find the handlers for a received message type. A subscriber holds
 * at most one handler per type, and registering again with the same id replaces that handler in
 * place.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using BrimerelFisher.UXLibrary.Common.Logging;

namespace BrimerelFisher.Xcalibur.Service.ImplAcquisition.ViExtension
{
    internal sealed class Subscriptions
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, Subscription>> _allSubscriptions =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<string, Subscription>>();

        public Subscriptions(ILogger logger)
        {
            _logger = logger;
        }

        public void Register<T>(string subscriberId, Action<object, DateTime> action)
        {
            var messageType = typeof(T);
            // The type GUID is the key, matching the GUID that MessageHub puts on sent messages.
            var messageTypeId = messageType.GUID;
            if (_allSubscriptions.TryGetValue(messageTypeId, out var value))
            {
                if (value.TryGetValue(subscriberId, out var tmpSubscription))
                {
                    tmpSubscription.Handler = action;
                    return;
                }

                var subscription = new Subscription(subscriberId, messageTypeId, action, messageType);
                // TryAdd fails only if another thread added the same id after the lookup above;
                // that registration is kept, and this one is logged and dropped.
                if (!value.TryAdd(subscriberId, subscription)){
                    _logger?.LogError($"Not able to new subscription: {subscriberId} {messageTypeId}");
		            return;
                }
            }
            else
            {
                var conSubscriber = new ConcurrentDictionary<string, Subscription>();
                conSubscriber.TryAdd(subscriberId, new Subscription(subscriberId, messageTypeId, action, messageType));
                // If another thread added this type first, TryAdd fails and the registration is
                // made again into that thread's subscribers.
                if (!_allSubscriptions.TryAdd(messageTypeId, conSubscriber))
                {
                    Register<T>(subscriberId, action);
                }
            }
        }

        public void UnRegister<T>(string subscriberId)
        {
            var messageType = typeof(T);
            var messageTypeId = messageType.GUID;

            if (_allSubscriptions.TryGetValue(messageTypeId, out var value))
            {
                // Unregistering an unknown type or id does nothing, and an emptied inner map stays
                // in place.
                value.TryRemove(subscriberId, out var subscription);
            }
        }

        public Subscription[] GetTheLatestSubscriptions(Guid dataContractId)
        {
            if (!_allSubscriptions.TryGetValue(dataContractId, out var conSubscriber))
            {
                // An unknown type yields an empty array, so callers can iterate without a null
                // check.
                return new Subscription[0];
            }

            // Make the snapshot of the conSubscriber
            return conSubscriber.Values.ToArray();
        }

        public void Clear()
        {
            foreach (var tmp in _allSubscriptions)
            {
                tmp.Value.Clear();
            }
            _allSubscriptions.Clear();
        }
    }
}
