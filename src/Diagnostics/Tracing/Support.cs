namespace Obrotro.Diagnostics.Tracing
{
    using System;
    using System.Diagnostics;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Identifies the module that owns a trace, for support. Its traces carry the module name as "Module"
    /// metadata. <c>default(Support)</c> names no module and traces plainly.
    /// </summary>
    public readonly struct Support
    {
        private readonly string m_name;

        public Support(string name, object tag)
        {
            m_name = name;
            ModuleGuid = name == null ? null : Rfc4122.GenerateGuidFromName(name);
        }

        /// <summary>Name-based GUID of the module; null for <c>default(Support)</c>.</summary>
        public Guid? ModuleGuid { get; }

        public void TraceError(LogSource log, TC tc, string format, params object[] args)
        {
            Trace(log, TraceEventType.Error, tc, format, args);
        }

        public void TraceWarning(LogSource log, TC tc, string format, params object[] args)
        {
            Trace(log, TraceEventType.Warning, tc, format, args);
        }

        /// <summary>Traces a failure that needs attention, at the critical level.</summary>
        public void TraceFailure(LogSource log, TC tc, string format, params object[] args)
        {
            Trace(log, TraceEventType.Critical, tc, format, args);
        }

        private void Trace(LogSource log, TraceEventType type, TC tc, string format, object[] args)
        {
            if (log != null)
            {
                log.Trace(type, null, m_name == null ? tc : (tc ?? new TC(default(TC.Empty), null)).Add("Module", m_name), format, args);
            }
        }
    }
}
