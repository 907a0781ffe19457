/*
 * Keeps trace metadata as raw strings in insertion order. Each Add overload appends to the same
 * list and returns this, so calls chain. ToMetadata joins the items with ", ", and enumeration
 * parses that joined text again, so a key or an unquoted value holding ',' or '=' comes back split
 * differently. AppendTo writes the raw items and the caller position onto a trace line. Only the
 * tcms and the (line, member, path) constructors record a caller position; the Empty constructor
 * leaves it at 0 and null.
 */
namespace Obrotro.Diagnostics.Tracing
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Trace context: metadata (tags and key/value pairs) that goes with a trace line, plus where it was made.
    /// The metadata text is <c>Tag, Key=Value, Key="Value"</c>; <see cref="ToMetadata"/> gives it and the
    /// <c>tcms</c> constructors take it back.
    /// </summary>
    public sealed class TC : IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>Marker for the constructor that records no caller information.</summary>
        public struct Empty
        {
        }

        /// <summary>
        /// A key ends at '=' for a pair, or at ',' for a bare tag.
        /// </summary>
        private static readonly char[] s_keyEnd = { '=', ',' };

        private readonly List<string> m_items = new List<string>();
        private readonly int m_line;
        private readonly string m_memberName;
        private readonly string m_codeSourceInfo;

        /// <summary>
        /// The chained Empty constructor stores tcms first, and the caller fields are set after it.
        /// The compiler fills the caller fields at each call site.
        /// </summary>
        public TC(string tcms = null, [CallerLineNumber] int line = 0, [CallerMemberName] string memberName = null, [CallerFilePath] string codeSourceInfo = null)
            : this(default(Empty), tcms)
        {
            m_line = line;
            m_memberName = memberName;
            m_codeSourceInfo = codeSourceInfo;
        }

        public TC(int line, string memberName, string filePath)
            : this(null, line, memberName, filePath)
        {
        }

        /// <summary>
        /// The tcms text is stored as one item and is not split here; enumeration parses it later
        /// together with the other items.
        /// </summary>
        public TC(Empty empty, string tcms)
        {
            if (!string.IsNullOrEmpty(tcms))
            {
                m_items.Add(tcms);
            }
        }

        public TC Add(string tag)
        {
            if (!string.IsNullOrEmpty(tag))
            {
                m_items.Add(tag);
            }
            return this;
        }

        public TC Add(bool condition, string tag)
        {
            return condition ? Add(tag) : this;
        }

        public TC Add(string key, string value)
        {
            return Add(key, value, false);
        }

        /// <summary>
        /// Uses the invariant culture, so 1.5 gives "1.5" whatever the thread culture is. If the
        /// value's ToString throws, the type's full name is used instead.
        /// </summary>
        public TC Add(string key, object value)
        {
            string text;
            try
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                text = value.GetType().FullName;
            }
            return Add(key, text, false);
        }

        public TC Add(string key, string value, bool doubleQuote)
        {
            // Key and value are not escaped. A quoted value that itself holds '"' is cut at that
            // quote when parsed back.
            m_items.Add(doubleQuote ? key + "=\"" + value + "\"" : key + "=" + value);
            return this;
        }

        /// <summary>Adds each pair; a null value adds the key as a tag.</summary>
        public TC Add(IEnumerable<KeyValuePair<string, string>> items, bool doubleQuote = false)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item.Value == null)
                    {
                        Add(item.Key);
                    }
                    else
                    {
                        Add(item.Key, item.Value, doubleQuote);
                    }
                }
            }
            return this;
        }

        /// <summary>Lets <paramref name="builder"/> add to this context. A builder that throws adds nothing more.</summary>
        public TC Add(Action<TC> builder)
        {
            try
            {
                // A null builder does nothing. Items added before a throw stay in the list.
                builder?.Invoke(this);
            }
            catch (Exception)
            {
            }
            return this;
        }

        public TC Clear()
        {
            m_items.Clear();
            return this;
        }

        public string ToMetadata()
        {
            return string.Join(", ", m_items);
        }

        /// <summary>The metadata as a dictionary; tags have a null value and a later key wins.</summary>
        public IDictionary<string, string> ToMetadataDictionary()
        {
            var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads through the parsing enumerator, so tag keys map to null.
            foreach (var item in this)
            {
                dictionary[item.Key] = item.Value;
            }
            return dictionary;
        }

        /// <summary>Parses the metadata text back into tags (null value) and key/value pairs.</summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            string text = ToMetadata();
            int i = 0;
            while (i < text.Length)
            {
                // For example, the text A, k=v, q="x, y" gives (A,null), then (k,v), then (q,"x,
                // y"). Each separator is reached by index and then skipped by the i++ at the end
                // of the loop.
                int end = text.IndexOfAny(s_keyEnd, i);
                if (end < 0)
                {
                    end = text.Length;
                }
                string key = text.Substring(i, end - i).Trim();
                string value = null;
                i = end;
                if (i < text.Length && text[i] == '=')
                {
                    i++;
                    int close;
                    // A value in quotes may hold commas. Without a closing quote, the value is
                    // read unquoted, up to the next comma, and keeps its opening quote.
                    if (i < text.Length && text[i] == '"' && (close = text.IndexOf('"', i + 1)) >= 0)
                    {
                        value = text.Substring(i + 1, close - i - 1);
                        i = close + 1;
                    }
                    // After a quoted value, any text up to the next comma is skipped, because ??=
                    // keeps the quoted value.
                    end = text.IndexOf(',', i);
                    if (end < 0)
                    {
                        end = text.Length;
                    }
                    value ??= text.Substring(i, end - i);
                    i = end;
                }
                // An empty key, such as the one from an item starting with '=', is dropped
                // together with its value.
                if (key.Length > 0)
                {
                    yield return new KeyValuePair<string, string>(key, value);
                }
                // Skips the ", " separator.
                i++;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Appends " [metadata]" and " @member:line in source" to a trace line.</summary>
        internal void AppendTo(StringBuilder sb)
        {
            if (m_items.Count > 0)
            {
                // Writes the stored strings as they are, not the parsed pairs.
                sb.Append(" [").AppendJoin(", ", m_items).Append(']');
            }
            // Skipped for contexts made with the Empty constructor, since their member is null and
            // their line is 0.
            if (m_memberName != null || m_line != 0)
            {
                sb.Append(" @").Append(m_memberName).Append(':').Append(m_line);
            }
            if (!string.IsNullOrEmpty(m_codeSourceInfo))
            {
                // Only the file name is written, not its directory.
                sb.Append(" in ").Append(Path.GetFileName(m_codeSourceInfo));
            }
        }
    }
}
