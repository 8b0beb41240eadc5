// STAND-IN: the client of the licence and sign-in server (a Supabase project), which cannot be
// had here. It is not rebuilt: every call refuses, so no sign-in, licence check or device claim
// ever passes, and the app stops at LoginWindow with the error below.
using System.Threading.Tasks;

namespace MercadoPagoNotifyWPF
{
    public class SupabaseMemberClient
    {
        private const string Unavailable = "El servidor de licencias no está disponible.";

        public Task<AuthResult> LoginAsync(string email, string password)
        {
            return Task.FromResult(new AuthResult { Success = false, Error = Unavailable });
        }

        public Task<SessionInfo> GetUserSessionAsync(string userId, string accessToken)
        {
            return Task.FromResult<SessionInfo>(null);
        }

        public Task<SessionInfo> GetUserSessionAnonAsync(string userId)
        {
            return Task.FromResult<SessionInfo>(null);
        }

        public Task<DeviceClaimResult> ClaimDeviceSessionAsync(SessionInfo session, string machineName, string accessToken = null)
        {
            return Task.FromResult(DeviceClaimResult.Fail(Unavailable));
        }

        public Task<DeviceHeartbeatResult> HeartbeatDeviceSessionAsync(long deviceSessionId, string loginToken, string accessToken)
        {
            return Task.FromResult(DeviceHeartbeatResult.Fail(Unavailable));
        }

        public Task ReleaseDeviceSessionAsync(long deviceSessionId, string loginToken)
        {
            return Task.CompletedTask;
        }

        public Task InsertLoginLogAsync(string userId, string email, string hardwareId, string accessToken)
        {
            return Task.CompletedTask;
        }
    }
}
