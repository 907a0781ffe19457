using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A property bag over a Dictionary&lt;string, object&gt;. The implicit conversions in both directions share
    /// the same dictionary, so writes through either side are seen by the other.
    /// </summary>
    public sealed class DynamicProperties : IEnumerable<KeyValuePair<string, object>>, ISelfSerializable
    {
        private Dictionary<string, object> m_dictionary;

        public DynamicProperties()
        {
            m_dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Copies the items; a duplicate key keeps the last value.
        /// </summary>
        public DynamicProperties(IEnumerable<KeyValuePair<string, object>> items) : this()
        {
            foreach (var item in items)
                m_dictionary[item.Key] = item.Value;
        }

        private DynamicProperties(Dictionary<string, object> dictionary, bool wrap)
        {
            m_dictionary = dictionary;
        }

        public static implicit operator Dictionary<string, object>(DynamicProperties properties) => properties?.m_dictionary;

        public static implicit operator DynamicProperties(Dictionary<string, object> dictionary) => dictionary == null ? null : new DynamicProperties(dictionary, true);

        /// <summary>
        /// Gets a value, null when the key is missing, or sets it.
        /// </summary>
        public object this[string key]
        {
            get => m_dictionary.TryGetValue(key, out var value) ? value : null;
            set => m_dictionary[key] = value;
        }

        public bool Remove(string key) => m_dictionary.Remove(key);

        /// <summary>
        /// Returns the value of the key, or <paramref name="defaultValue"/> when it is missing or null.
        /// </summary>
        /// <exception cref="InvalidCastException">The value is not a <typeparamref name="T"/>.</exception>
        public T GetValueOrDefault<T>(string key, T defaultValue = default) => GetValue(key, defaultValue, false);

        /// <summary>
        /// Returns the value of the key, or the default of <typeparamref name="T"/> when it is missing or null;
        /// when <paramref name="convert"/> is true a value of another type is converted with the invariant culture.
        /// </summary>
        public T GetValueOrDefault<T>(string key, bool convert) => GetValue(key, default(T), convert);

        internal T GetValue<T>(string key, T defaultValue, bool convert)
        {
            if (!m_dictionary.TryGetValue(key, out var value) || value == null)
                return defaultValue;
            if (value is T || !convert)
                return (T)value;
            if (typeof(T) == typeof(string))
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the value of the key when it exists and is a <typeparamref name="T"/>.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (m_dictionary.TryGetValue(key, out var obj) && obj is T result)
            {
                value = result;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Appends key="value" pairs separated by <paramref name="delimiter"/>, for the keys accepted by <paramref name="keyFilter"/>.
        /// </summary>
        public void ToString(StringBuilder sb, Func<string, bool> keyFilter = null, string delimiter = ", ")
        {
            var first = true;
            foreach (var pair in m_dictionary)
            {
                if (keyFilter != null && !keyFilter(pair.Key))
                    continue;
                if (!first)
                    sb.Append(delimiter);
                first = false;
                sb.Append(pair.Key).Append("=\"").Append(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)).Append('"');
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            ToString(sb);
            return sb.ToString();
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Writes the count, then each key and its value with WriteUnknown.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write7BitEncodedInt(m_dictionary.Count);
            foreach (var pair in m_dictionary)
            {
                writer.Write(pair.Key);
                writer.WriteUnknown(pair.Value);
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            m_dictionary.Clear();
            for (var count = reader.Read7BitEncodedInt(); count > 0; count--)
            {
                var key = reader.ReadString();
                m_dictionary[key] = reader.ReadUnknown();
            }
        }
    }
}
