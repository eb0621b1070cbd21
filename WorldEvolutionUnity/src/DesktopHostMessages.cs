using System;

namespace WorldEvolution.Unity
{
    /// <summary>The desktop host's state; a "status" message carries these fields at its top level.</summary>
    [Serializable]
    internal sealed class HostStatus
    {
        public bool visible;
        public bool interactive;
        public bool wallpaperReady;
        public bool wallpaperOccluded;
        public string wallpaperOccludingApp;
        public string monitorDeviceName;
        public string error;
        public MonitorStatus[] monitors;

        /// <summary>The state assumed until the host has reported: nothing shown, no monitors known.</summary>
        internal static HostStatus Loading()
        {
            return new HostStatus { monitors = new MonitorStatus[0] };
        }
    }

    [Serializable]
    internal sealed class MonitorStatus
    {
        public string deviceName;
        public int width;
        public int height;
        public bool primary;
    }

    /// <summary>One line from the desktop host pipe; type says which of the other fields apply.</summary>
    [Serializable]
    internal sealed class HostMessage
    {
        public string type;
        public bool ok;
        public string error;
        public string message;
        public HostStatus status;
        public int targetFrameRate;
        public bool paused;
        public int countryId;
    }
}
