namespace Obrotro.Networking.WebSocket.Tracing
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Obrotro.Diagnostics.Tracing;

    /// <summary>
    /// One trace source of the library (see <see cref="Log"/>), written through a <see cref="TraceSource"/>.
    /// A line is the formatted message followed by the <see cref="TC"/> metadata and call site.
    /// <para>
    /// Trace calls never throw: a bad format string, a null or throwing argument, or a failing listener
    /// is caught here. Every level method returns the trace context it used, so callers can chain <c>Add</c>.
    /// </para>
    /// <para>
    /// Three call shapes exist: <c>(TC tc, format, args)</c>; <c>(string tcms, format, args)</c>, where the first
    /// string is the module's metadata; and <c>(format, arg0..arg8, thisModuleTcms:)</c>. A string first argument
    /// followed by a string binds to the tcms shape; when that first string holds a "{0" placeholder it is taken
    /// as the format instead, and the second string as its first argument.
    /// </para>
    /// </summary>
    public sealed class LogSource
    {
        private readonly TraceSource m_source;

        internal LogSource(string name, SourceLevels defaultLevel)
        {
            m_source = new TraceSource(name, defaultLevel);
        }

        public TC TraceError(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Error, null, tc, format, args);
        }

        public TC TraceError(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Error, null, tcms, format, args);
        }

        public TC TraceError(string format, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, string thisModuleTcms = null)
        {
            // This shape always passes nine slots, with unused ones null. A placeholder of {9} or
            // higher makes string.Format throw, and the fallback text is traced.
            return Trace(TraceEventType.Error, null, new TC(default(TC.Empty), thisModuleTcms), format, new[] { arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 });
        }

        public TC TraceWarning(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Warning, null, tc, format, args);
        }

        public TC TraceWarning(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Warning, null, tcms, format, args);
        }

        public TC TraceWarning(string format, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, string thisModuleTcms = null)
        {
            return Trace(TraceEventType.Warning, null, new TC(default(TC.Empty), thisModuleTcms), format, new[] { arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 });
        }

        public TC TraceInformation(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Information, null, tc, format, args);
        }

        public TC TraceInformation(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Information, null, tcms, format, args);
        }

        public TC TraceInformation(string format, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, string thisModuleTcms = null)
        {
            return Trace(TraceEventType.Information, null, new TC(default(TC.Empty), thisModuleTcms), format, new[] { arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 });
        }

        public TC TraceVerbose(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Verbose, null, tc, format, args);
        }

        public TC TraceVerbose(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Verbose, null, tcms, format, args);
        }

        public TC TraceVerbose(string format, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, string thisModuleTcms = null)
        {
            return Trace(TraceEventType.Verbose, null, new TC(default(TC.Empty), thisModuleTcms), format, new[] { arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 });
        }

        public TC TraceEntry(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Verbose, "Entry: ", tc, format, args);
        }

        public TC TraceEntry(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Verbose, "Entry: ", tcms, format, args);
        }

        public TC TraceExit(TC tc, string format, params object[] args)
        {
            return Trace(TraceEventType.Verbose, "Exit: ", tc, format, args);
        }

        public TC TraceExit(string tcms, string format, params object[] args)
        {
            return TraceTcms(TraceEventType.Verbose, "Exit: ", tcms, format, args);
        }

        /// <summary>Traces "Entry: " for the calling method now and "Exit: " when disposed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable TraceEntryExit()
        {
            string caller = null;
            // The stack walk runs only when Verbose is on. Otherwise caller stays null, and
            // nothing would be traced anyway.
            if (ShouldTrace(TraceEventType.Verbose))
            {
                try
                {
                    // Frame 1 is the method that called this one. NoInlining keeps this frame
                    // separate so that index stays correct.
                    MethodBase method = new StackFrame(1, false).GetMethod();
                    // Example: MoveNext in RpcClient+<ConnectAsync>d__12 is named
                    // RpcClient.ConnectAsync.
                    Type type = method?.DeclaringType;
                    // An async method runs as MoveNext of a nested "<Name>d__N" state machine.
                    caller = type != null && type.Name.StartsWith('<') && type.Name.IndexOf('>') > 0
                        ? type.DeclaringType?.Name + "." + type.Name.Substring(1, type.Name.IndexOf('>') - 1)
                        : type?.Name + "." + method?.Name;
                }
                catch (Exception)
                {
                }
            }
            // The caller name is passed as a format with no arguments, so any braces in it are
            // never parsed.
            return TraceEntryExit(new TC(default(TC.Empty), null), caller);
        }

        public IDisposable TraceEntryExit(TC tc, string format = null, params object[] args)
        {
            // Entry is traced now. The scope reuses the same tc, format and args for the exit
            // line, and it is returned even when tracing is off.
            Trace(TraceEventType.Verbose, "Entry: ", tc, format, args);
            return new Scope(this, tc, format, args, null, null);
        }

        public IDisposable TraceEntryExit(string tcms, string format, params object[] args)
        {
            // When the first string contains "{0", it is the format and the second string becomes
            // argument zero. tc is null, and the call passes it on as null.
            return IsFormat(tcms) ? TraceEntryExit((TC)null, tcms, Prepend(format, args)) : TraceEntryExit(new TC(default(TC.Empty), tcms), format, args);
        }

        public IDisposable TraceEntryExit(string format, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, string thisModuleTcms = null)
        {
            return TraceEntryExit(new TC(default(TC.Empty), thisModuleTcms), format, new[] { arg0, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8 });
        }

        /// <summary>
        /// Traces the message when disposed, with "{Elapsed}" in it (or appended) replaced by the time since this call.
        /// </summary>
        public IDisposable TracePerformance(TC tc, string format, params object[] args)
        {
            // The stopwatch starts here, so Elapsed covers everything from this call until
            // Dispose.
            return new Scope(this, tc, format, args, null, Stopwatch.StartNew());
        }

        /// <summary>Traces the message made by <paramref name="messageFactory"/> from the stopwatch when disposed.</summary>
        public IDisposable TracePerformance(TC tc, Func<Stopwatch, string> messageFactory)
        {
            return new Scope(this, tc, null, null, messageFactory, Stopwatch.StartNew());
        }

        public IDisposable TracePerformance(string tcms, string format, params object[] args)
        {
            return IsFormat(tcms) ? TracePerformance((TC)null, tcms, Prepend(format, args)) : TracePerformance(new TC(default(TC.Empty), tcms), format, args);
        }

        internal bool ShouldTrace(TraceEventType type)
        {
            try
            {
                // A switch that fails to evaluate counts as off, which keeps trace calls from
                // throwing.
                return m_source.Switch.ShouldTrace(type);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal TC Trace(TraceEventType type, string prefix, TC tc, string format, object[] args)
        {
            // A null tc is replaced, so the return value is never null and callers can chain Add.
            tc ??= new TC(default(TC.Empty), null);
            if (ShouldTrace(type))
            {
                try
                {
                    // Line layout: the prefix, then the formatted message, then the tc metadata
                    // appended by AppendTo.
                    StringBuilder sb = ThreadStaticStringBuilder.Acquire(prefix).Append(Format(format, args));
                    tc.AppendTo(sb);
                    m_source.TraceEvent(type, 0, sb.ReleaseToString());
                }
                catch (Exception)
                {
                }
            }
            return tc;
        }

        private TC TraceTcms(TraceEventType type, string prefix, string tcms, string format, object[] args)
        {
            return IsFormat(tcms) ? Trace(type, prefix, null, tcms, Prepend(format, args)) : Trace(type, prefix, new TC(default(TC.Empty), tcms), format, args);
        }

        // A tcms is metadata ("Key=Value, ..."); a string with a "{0" placeholder is a format string instead.
        private static bool IsFormat(string tcms)
        {
            // Example: "Sent {0} bytes" is a format and "Module=Hub" is metadata. The check is an
            // ordinal substring match, so "{{0}}" also counts as a format.
            return tcms != null && tcms.Contains("{0", StringComparison.Ordinal);
        }

        private static object[] Prepend(object first, object[] args)
        {
            // Example: first "a" with args [1, 2] gives ["a", 1, 2]; null args give ["a"].
            var result = new object[(args == null ? 0 : args.Length) + 1];
            result[0] = first;
            args?.CopyTo(result, 1);
            return result;
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the format is returned unparsed, even if null, so literal braces
            // need no escaping.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                // The invariant culture makes numbers and dates read the same on every machine.
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (Exception)
            {
                // Bad format string or a throwing ToString: the raw format and whatever arguments can be shown.
                var sb = new StringBuilder(format);
                foreach (object arg in args)
                {
                    // In the fallback, null arguments are skipped rather than shown.
                    if (arg != null)
                    {
                        sb.Append(" | ");
                        try
                        {
                            sb.Append(arg.ToString());
                        }
                        catch (Exception)
                        {
                            // If ToString throws again, the argument's type name stands in for it.
                            sb.Append(arg.GetType().FullName);
                        }
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>Entry/exit scope (no stopwatch) or performance scope (with stopwatch).</summary>
        private sealed class Scope : IDisposable
        {
            private readonly LogSource m_log;
            private readonly TC m_tc;
            private readonly string m_format;
            private readonly object[] m_args;
            private readonly Func<Stopwatch, string> m_messageFactory;
            private readonly Stopwatch m_stopwatch;
            private int m_disposed;

            public Scope(LogSource log, TC tc, string format, object[] args, Func<Stopwatch, string> messageFactory, Stopwatch stopwatch)
            {
                m_log = log;
                m_tc = tc;
                m_format = format;
                m_args = args;
                m_messageFactory = messageFactory;
                m_stopwatch = stopwatch;
            }

            public void Dispose()
            {
                // Only the first Dispose traces; later or concurrent calls see 1 and return.
                if (Interlocked.Exchange(ref m_disposed, 1) != 0)
                {
                    return;
                }
                // No stopwatch means an entry/exit scope, so the exit is traced at Verbose with
                // the entry's format and arguments.
                if (m_stopwatch == null)
                {
                    m_log.Trace(TraceEventType.Verbose, "Exit: ", m_tc, m_format, m_args);
                    return;
                }
                // The stopwatch stops before the level check and formatting, so neither counts
                // toward Elapsed.
                m_stopwatch.Stop();
                // Performance lines go out at Information. When that level is off, the message
                // factory is never called.
                if (!m_log.ShouldTrace(TraceEventType.Information))
                {
                    return;
                }
                string message;
                try
                {
                    if (m_messageFactory != null)
                    {
                        message = m_messageFactory(m_stopwatch);
                    }
                    else
                    {
                        message = Format(m_format, m_args) ?? string.Empty;
                        string elapsed = m_stopwatch.Elapsed.ToString();
                        // Example: "Load took {Elapsed}" becomes "Load took 00:00:01.2500000", and
                        // "Loaded" becomes "Loaded Elapsed=00:00:01.2500000". With arguments,
                        // write {{Elapsed}}, which string.Format renders as {Elapsed}; a bare
                        // {Elapsed} makes it throw into the fallback. Without arguments the format
                        // is not parsed, so the doubled form arrives unchanged and is replaced
                        // first.
                        message = message.Contains("{Elapsed}", StringComparison.Ordinal)
                            ? message.Replace("{{Elapsed}}", elapsed, StringComparison.Ordinal).Replace("{Elapsed}", elapsed, StringComparison.Ordinal)
                            : message + " Elapsed=" + elapsed;
                    }
                }
                catch (Exception)
                {
                    // If the factory or formatting throws, the raw format is traced instead; with
                    // a factory that format is null, leaving just the tc.
                    message = m_format;
                }
                // The message is passed as a format with no arguments, so braces in it are not
                // parsed a second time.
                m_log.Trace(TraceEventType.Information, null, m_tc, message, null);
            }
        }
    }
}
