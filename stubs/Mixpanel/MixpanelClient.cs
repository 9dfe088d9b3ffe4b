// Stand-in for the Mixpanel C# client: prints what it is given instead of sending it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Mixpanel
{
    /// <summary>
    /// Writes one line to stdout per call, in place of sending events and people updates to
    /// Mixpanel. Nothing goes over the network.
    /// </summary>
    public class MixpanelClient
    {
        const string DistinctIdKey = "distinct_id";

        readonly IDictionary<string, object> _superProperties;

        /// <summary>
        /// Creates a client for the project <paramref name="token"/>. The super properties are
        /// added to every tracked event, and their distinct_id names the people profile. The token
        /// and config are accepted and not used: nothing is sent.
        /// </summary>
        public MixpanelClient(string token, MixpanelConfig config, IDictionary<string, object> superProperties)
        {
            _superProperties = superProperties != null
                ? new Dictionary<string, object>(superProperties)
                : new Dictionary<string, object>();
        }

        /// <summary>
        /// Tracks <paramref name="event"/> with its properties merged over the super properties
        /// (an event's own value wins).
        /// </summary>
        public bool Track(string @event, IDictionary<string, object> properties)
        {
            var merged = new List<KeyValuePair<string, object>>();
            var seen = new HashSet<string>();
            if (properties != null)
            {
                foreach (var pair in properties)
                {
                    if (seen.Add(pair.Key))
                    {
                        merged.Add(pair);
                    }
                }
            }
            foreach (var pair in _superProperties)
            {
                if (seen.Add(pair.Key))
                {
                    merged.Add(pair);
                }
            }

            Write("Track \"" + @event + "\" " + FormatProperties(merged));
            return true;
        }

        /// <summary>
        /// Sets people properties on the profile named by the super properties' distinct_id.
        /// <paramref name="props"/> is a dictionary or any object whose public properties are read.
        /// </summary>
        public bool PeopleSet(object props)
        {
            Write("PeopleSet " + DefaultDistinctId() + " " + FormatProperties(ReadProperties(props)));
            return true;
        }

        /// <summary>
        /// Sets people properties on the profile <paramref name="distinctId"/>.
        /// </summary>
        public bool PeopleSet(string distinctId, IDictionary<string, object> props)
        {
            Write("PeopleSet " + FormatValue(distinctId) + " " + FormatProperties(ReadProperties(props)));
            return true;
        }

        /// <summary>
        /// Adds the given amounts to people properties on the profile named by the super
        /// properties' distinct_id.
        /// </summary>
        public bool PeopleAdd(IDictionary<string, object> props)
        {
            Write("PeopleAdd " + DefaultDistinctId() + " " + FormatProperties(ReadProperties(props)));
            return true;
        }

        string DefaultDistinctId()
        {
            object distinctId;
            if (_superProperties.TryGetValue(DistinctIdKey, out distinctId))
            {
                return FormatValue(distinctId);
            }
            return "(no distinct_id)";
        }

        static void Write(string line)
        {
            Console.WriteLine("[Mixpanel] " + line);
        }

        static List<KeyValuePair<string, object>> ReadProperties(object props)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (props == null)
            {
                return result;
            }

            var generic = props as IEnumerable<KeyValuePair<string, object>>;
            if (generic != null)
            {
                result.AddRange(generic);
                return result;
            }

            var dictionary = props as IDictionary;
            if (dictionary != null)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    result.Add(new KeyValuePair<string, object>(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value));
                }
                return result;
            }

            foreach (var property in props.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0)
                {
                    result.Add(new KeyValuePair<string, object>(property.Name, property.GetValue(props)));
                }
            }
            return result;
        }

        static string FormatProperties(IEnumerable<KeyValuePair<string, object>> properties)
        {
            var builder = new StringBuilder("{");
            var first = true;
            foreach (var pair in properties)
            {
                if (!first)
                {
                    builder.Append(", ");
                }
                first = false;
                builder.Append(pair.Key).Append('=').Append(FormatValue(pair.Value));
            }
            return builder.Append('}').ToString();
        }

        static string FormatValue(object value)
        {
            if (value == null)
            {
                return "null";
            }

            var text = value as string;
            if (text != null)
            {
                return text;
            }

            var sequence = value as IEnumerable;
            if (sequence != null)
            {
                var builder = new StringBuilder("[");
                var first = true;
                foreach (var item in sequence)
                {
                    if (!first)
                    {
                        builder.Append(", ");
                    }
                    first = false;
                    builder.Append(FormatValue(item));
                }
                return builder.Append(']').ToString();
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
