// Stand-in for the Appccelerate.EventBroker library, which no registry serves here: the
// publication attribute and a broker that keeps the registered publishers by topic. Nothing in
// this program subscribes, so no event is forwarded.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Appccelerate.EventBroker
{
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EventPublicationAttribute : Attribute
    {
        public EventPublicationAttribute(string topic)
        {
            Topic = topic;
        }

        public string Topic { get; }
    }

    public interface IEventBroker
    {
        void Register(object item);

        void Unregister(object item);
    }

    public class EventBroker : IEventBroker
    {
        private readonly Dictionary<string, List<object>> m_publishers = new Dictionary<string, List<object>>();

        /// <summary>
        /// Only records the item under each published topic; unlike Appccelerate, whose Register
        /// also connects the item's subscriber methods, no subscription is looked for or wired
        /// here.
        /// </summary>
        public void Register(object item)
        {
            lock (m_publishers)
            {
                foreach (string topic in GetTopics(item))
                {
                    if (!m_publishers.TryGetValue(topic, out List<object> publishers))
                    {
                        m_publishers[topic] = publishers = new List<object>();
                    }
                    publishers.Add(item);
                }
            }
        }

        public void Unregister(object item)
        {
            lock (m_publishers)
            {
                foreach (string topic in GetTopics(item))
                {
                    if (m_publishers.TryGetValue(topic, out List<object> publishers))
                    {
                        publishers.Remove(item);
                    }
                }
            }
        }

        private static IEnumerable<string> GetTopics(object item)
        {
            foreach (EventInfo eventInfo in item.GetType().GetEvents(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (EventPublicationAttribute attribute in eventInfo.GetCustomAttributes(typeof(EventPublicationAttribute), true))
                {
                    yield return attribute.Topic;
                }
            }
        }
    }
}
