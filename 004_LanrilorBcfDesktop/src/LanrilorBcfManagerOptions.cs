/*
 * Settings a host hands to the manager control, and the arguments of its StatusChanged event. A
 * blank session name or version falls back to a default when the control resolves it.
 */
using System;

namespace Lanrilor.Bcf.Desktop
{
    public sealed class LanrilorBcfManagerOptions
    {
        /// <summary>
        /// Null lets PortalAuthService choose its own portal address.
        /// </summary>
        public string PortalUrl { get; set; }
        public string CurrentVersion { get; set; }
        public string SessionName { get; set; }
        public bool CheckForUpdatesOnLoad { get; set; } = true;
        public bool OpenGeneratedReport { get; set; } = true;

        public string ResolveSessionName()
        {
            return string.IsNullOrWhiteSpace(SessionName) ? "Session BCF" : SessionName.Trim();
        }

        /// <summary>
        /// Without a version from the host, the version of this assembly is used.
        /// </summary>
        public string ResolveCurrentVersion()
        {
            return string.IsNullOrWhiteSpace(CurrentVersion)
                ? typeof(LanrilorBcfManagerOptions).Assembly.GetName().Version.ToString()
                : CurrentVersion.Trim();
        }
    }

    public sealed class LanrilorManagerStatusEventArgs : EventArgs
    {
        public LanrilorManagerStatusEventArgs(string message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        public string Message { get; }
        public bool IsError { get; }
    }
}
