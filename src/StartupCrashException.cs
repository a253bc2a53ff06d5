using System;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Carries a startup fault card up to the code that shows it.
    /// </summary>
    internal sealed class StartupCrashException : Exception
    {
        public StartupFaultCardInfo FaultInfo { get; }

        /// <summary>
        /// The message repeats the first line of ClipboardSummary: the title with its metadata row.
        /// </summary>
        public StartupCrashException(StartupFaultCardInfo info)
            : base(info.Title + " (" + info.MetadataLine() + ")")
        {
            FaultInfo = info;
        }
    }
}
