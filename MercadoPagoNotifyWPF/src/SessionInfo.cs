/*
 * Holds one user's login session and derives two time checks from it: whether the token's expiry
 * has passed, and whether too long has gone by since the user was last online.
 */
using System;
using Newtonsoft.Json;

namespace MercadoPagoNotifyWPF
{
    public class SessionInfo
    {
        public string UserId { get; set; } 
        public string Email { get; set; }
        public long UserSessionId { get; set; }
        public long DeviceSessionId { get; set; }
        public string HardwareId { get; set; }
        public string LoginToken { get; set; }
        public string AccessToken { get; set; }
        public DateTime? ExpireAt { get; set; }
        public DateTime LastOnlineTime { get; set; }
        public DateTime LastRunTime { get; set; }
        public bool RememberMe { get; set; }
        public string AppId { get; set; } = CurrentSessionManager.CurrentAppId;
        public int OfflineGraceHours { get; set; } = 72;

        public bool IsExpired
        {
            get
            {
                if (ExpireAt.HasValue)
                    return DateTime.UtcNow > ToUtc(ExpireAt.Value);
                // A session with no ExpireAt counts as expired.
                return true;
            }
        }

        public bool IsOfflineGraceExpired
        {
            get
            {
                // With the default 72 hours, a LastOnlineTime of Monday 10:00 makes this true from
                // just after Thursday 10:00.
                return DateTime.UtcNow > LastOnlineTime.AddHours(OfflineGraceHours);
            }
        }

        private static DateTime ToUtc(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc) return dt;
            if (dt.Kind == DateTimeKind.Local) return dt.ToUniversalTime();
            // An Unspecified time is taken as already UTC and relabelled, not shifted.
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
    }
}
