/*
 * Checks the offline licence rules on SessionInfo values built from the current UTC time. A
 * session that expires in 30 days, was last online an hour ago and last ran now must pass. Each
 * altered field must fail with its own Spanish message.
 */
using System;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public class LicenceTests
{
    private static SessionInfo Valid()
    {
        return new SessionInfo
        {
            ExpireAt = DateTime.UtcNow.AddDays(30),
            LastOnlineTime = DateTime.UtcNow.AddHours(-1),
            LastRunTime = DateTime.UtcNow
        };
    }

    [Fact]
    public void AValidSessionPasses()
    {
        Assert.True(OfflineLicenseManager.ValidateOffline(Valid()).IsValid);
    }

    [Fact]
    public void EachOfflineRuleRefusesItsCase()
    {
        // Each case changes one field of a valid session: no expiry, an expiry one minute past, a
        // last run an hour ahead, and last online 73 hours ago. The last is beyond the allowed
        // offline time, while one hour ago is within it.
        var noExpiry = Valid();
        noExpiry.ExpireAt = null;
        var expired = Valid();
        expired.ExpireAt = DateTime.UtcNow.AddMinutes(-1);
        var future = Valid();
        future.LastRunTime = DateTime.UtcNow.AddHours(1);
        var offlineTooLong = Valid();
        offlineTooLong.LastOnlineTime = DateTime.UtcNow.AddHours(-73);

        // A null session is refused without any exception.
        Assert.Equal("No hay sesión guardada", OfflineLicenseManager.ValidateOffline(null).ErrorMessage);
        // A missing expiry gets the connection message, not the expired one.
        Assert.Equal("No se pudo contactar con el servidor. Verifica tu conexión a internet.", OfflineLicenseManager.ValidateOffline(noExpiry).ErrorMessage);
        Assert.Equal("Tu licencia ha expirado", OfflineLicenseManager.ValidateOffline(expired).ErrorMessage);
        Assert.Equal("Se detectó un tiempo inválido", OfflineLicenseManager.ValidateOffline(future).ErrorMessage);
        Assert.Equal("Has excedido el tiempo de uso sin conexión. Necesitas conectarte a internet.", OfflineLicenseManager.ValidateOffline(offlineTooLong).ErrorMessage);
    }

    [Fact]
    public void ALastRunWithinFiveMinutesAheadIsTolerated()
    {
        var session = Valid();
        // Four minutes ahead lies inside the five-minute tolerance, so small clock differences are
        // not reported as an invalid time, while one hour ahead is.
        session.LastRunTime = DateTime.UtcNow.AddMinutes(4);
        Assert.True(OfflineLicenseManager.ValidateOffline(session).IsValid);
    }
}
