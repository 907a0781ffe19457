namespace Obrotro.Diagnostics.Tracing
{
    using System;
    using System.Text;

    /// <summary>
    /// Per-thread cached <see cref="StringBuilder"/>. Acquire one, build, and give it back with
    /// <see cref="ReleaseToString"/> on the same thread.
    /// </summary>
    public static class ThreadStaticStringBuilder
    {
        private const int DefaultCapacity = 256;
        // Larger builders are not kept, so one huge string does not stay in memory per thread.
        private const int MaxCachedCapacity = 4096;

        [ThreadStatic]
        private static StringBuilder s_cached;

        public static StringBuilder Acquire()
        {
            return Acquire(DefaultCapacity);
        }

        public static StringBuilder Acquire(int capacity)
        {
            StringBuilder sb = s_cached;
            if (sb != null && capacity <= sb.Capacity)
            {
                // Taken out of the cache, so a nested Acquire gets its own builder.
                s_cached = null;
                return sb.Clear();
            }
            return new StringBuilder(capacity);
        }

        public static StringBuilder Acquire(string value)
        {
            return Acquire(value, DefaultCapacity);
        }

        public static StringBuilder Acquire(string value, int capacity)
        {
            return Acquire(Math.Max(capacity, value == null ? 0 : value.Length)).Append(value);
        }

        public static string ReleaseToString(this StringBuilder sb)
        {
            string result = sb.ToString();
            if (sb.Capacity <= MaxCachedCapacity)
            {
                s_cached = sb;
            }
            return result;
        }

        /// <summary>
        /// Appends <c>key=value</c> (or <c>key="value"</c>), preceded by ", " when the builder is not empty.
        /// </summary>
        public static StringBuilder Add(this StringBuilder sb, string key, string value, bool doubleQuote = false)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }
            sb.Append(key).Append('=');
            return doubleQuote ? sb.Append('"').Append(value).Append('"') : sb.Append(value);
        }
    }
}
