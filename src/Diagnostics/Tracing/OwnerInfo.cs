namespace Obrotro.Diagnostics.Tracing
{
    using System;

    /// <summary>
    /// Describes the code that is running, for trace contexts that have no source file.
    /// </summary>
    public static class OwnerInfo
    {
        /// <summary>Name and version of this library's assembly.</summary>
        public static string RuntimeCodeSourceInfo { get; } = typeof(OwnerInfo).Assembly.GetName().Name + " " + typeof(OwnerInfo).Assembly.GetName().Version;
    }
}
