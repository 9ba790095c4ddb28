/*
 * An in-process publish/subscribe hub that keeps subscriptions in a concurrent dictionary keyed by
 * each subscription's Key. Subscribe stores a subscription, Publish offers each event to every
 * stored subscription through TryPush, and Unsubscribe removes it by key. TryPush receives the
 * publishing subscription as well, so each subscription decides whether it accepts an event.
 * Because entries are stored by key, registering a second subscription with an existing key
 * replaces the first one.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events.Implementation
{
    public class ConcurrentBus : IConcurrentBus
    {
        private readonly ILogger<ConcurrentBus> logger;
        private readonly ConcurrentDictionary<string, IConcurrentSubscription> subscriptions;

        public ConcurrentBus(ILogger<ConcurrentBus> logger)
        {
            this.logger = logger;
            subscriptions = new();
        }

        public ISubscription Subscribe(string ownerName)
        {
            // A null owner name is logged but not rejected, and the subscription is named
            // "UNNAMED" so later log lines still have a name.
            if (ownerName == null)
            {
                logger.LogError("Subscribing without owner name");
            }
            
            return Subscribe(new ConcurrentSubscription(this, ownerName ?? "UNNAMED", logger));
        }

        public ISubscription Subscribe(IConcurrentSubscription subscription)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Subscribing " + subscription.OwnerName);
            // The indexer overwrites any subscription already stored under this key instead of
            // throwing.
            subscriptions[subscription.Key] = subscription;
            return subscription;
        }

        public void Publish(IConcurrentSubscription source, IEvent outgoingEvent)
        {
            if (logger.IsEnabled(LogLevel.Trace))
                logger.LogTrace($"[{source.OwnerName}] -> {outgoingEvent.GetType().Name} ({outgoingEvent.GetHashCode()})");
            // ConcurrentDictionary.Values returns a snapshot, so a subscribe or unsubscribe during
            // publishing does not break this loop.
            foreach (var subscription in subscriptions.Values)
            {
                // Only deliveries that the subscription accepts are traced.
                if (subscription.TryPush(source, outgoingEvent))
                {
                    if (logger.IsEnabled(LogLevel.Trace))
                        logger.LogTrace($"[{subscription.OwnerName}] <- {outgoingEvent.GetType().Name} ({outgoingEvent.GetHashCode()})");
                }
            }
        }
        
        public void Unsubscribe(IConcurrentSubscription subscription)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Unsubscribing " + subscription.OwnerName);
            // Removing a key that is not present just returns false, so a second unsubscribe has
            // no effect.
            subscriptions.Remove(subscription.Key, out _);
        }
    }
}
