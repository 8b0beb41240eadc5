using System;
using System.Runtime.InteropServices;

namespace MercadoPagoNotifyWPF
{
    public static class UserActivityMonitor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// The time since the user's last keyboard or mouse input; zero when Windows cannot tell.
        /// </summary>
        public static TimeSpan GetIdleTime()
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info))
            {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
        }
    }
}
