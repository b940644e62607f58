using System.Collections.Generic;

namespace Chimera.Core
{
    /// <summary>
    /// An event dispatched through KoEvents with its named parameters
    /// </summary>
    public class KoEvent
    {
        public readonly string name;
        public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public KoEvent(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// Receives every event dispatched through KoEvents once added with KoEvents.AddListener
    /// </summary>
    public interface IEventListener
    {
        void OnEvent(KoEvent koEvent);
    }

    /// <summary>
    /// Dispatches named events to every listener
    /// </summary>
    public static class KoEvents
    {
        /// <summary>
        /// When enabled every dispatched event is kept, in order, in eventHistory
        /// </summary>
        public static bool supportsEventHistory;
        public static readonly List<KoEvent> eventHistory = new List<KoEvent>();

        // listeners can be removed from a finalizer, so the list is locked
        static readonly List<IEventListener> m_listeners = new List<IEventListener>();

        public static void AddListener(IEventListener listener)
        {
            lock (m_listeners)
            {
                if (!m_listeners.Contains(listener))
                {
                    m_listeners.Add(listener);
                }
            }
        }

        public static void RemoveListener(IEventListener listener)
        {
            lock (m_listeners)
            {
                m_listeners.Remove(listener);
            }
        }

        public static void DispatchEvent(string eventName)
        {
            DispatchEventWithNamedParameters(eventName);
        }

        /// <summary>
        /// Dispatches an event with its parameters given as name, value, name, value...
        /// </summary>
        public static void DispatchEventWithNamedParameters(string eventName, params object[] namedParameters)
        {
            var koEvent = new KoEvent(eventName);
            for (int i = 0; i + 1 < namedParameters.Length; i += 2)
            {
                koEvent.parameters[(string)namedParameters[i]] = namedParameters[i + 1];
            }

            if (supportsEventHistory)
            {
                eventHistory.Add(koEvent);
            }

            IEventListener[] listeners;
            lock (m_listeners)
            {
                listeners = m_listeners.ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.OnEvent(koEvent);
            }
        }
    }
}
