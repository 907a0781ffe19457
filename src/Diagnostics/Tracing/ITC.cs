namespace Obrotro.Diagnostics.Tracing
{
    using System;

    /// <summary>
    /// Implicit trace context: a <see cref="TC"/> that records only where it was made.
    /// </summary>
    public static class ITC
    {
        public static TC Add([CallerLineNumber] int line = 0, [CallerMemberName] string memberName = null, [CallerFilePath] string filePath = null)
        {
            return new TC(line, memberName, filePath);
        }
    }
}
