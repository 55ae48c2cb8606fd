/*
 * Static publish-subscribe hub mapping each MessageBusEvent to a set of listener delegates;
 * AddListener creates storage lazily, and FireEvent calls every listener of an event with optional
 * extra data.
 */
namespace Xamarin.InsightsCore
{
	using System.Collections.Generic;
    
	static class MessageBus
    {
        static Dictionary<MessageBusEvent, HashSet<Listener>> eventStorage;

        public static void AddListener(MessageBusEvent eventName, Listener listener)
        {
            if (eventStorage == null)
                eventStorage = new Dictionary<MessageBusEvent, HashSet<Listener>>();

            if (!eventStorage.ContainsKey(eventName))
                eventStorage[eventName] = new HashSet<Listener>();

            // The HashSet ignores a delegate already registered for this event, so it runs once
            // per fire.
            eventStorage[eventName].Add(listener);
        }

        public static void FireEvent(MessageBusEvent eventName, object extraData)
        {
            if (eventStorage == null || !eventStorage.ContainsKey(eventName))
                return;

            foreach (var listener in eventStorage[eventName])
                listener(eventName, extraData);
        }

        public static void FireEvent(MessageBusEvent eventName)
        {
            FireEvent(eventName, null);
        }

        public delegate void Listener(MessageBusEvent eventName, object extraData);
    }
}
