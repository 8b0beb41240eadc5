/*
 * Runs DB against a new temporary database file for each test. xUnit builds the class anew for
 * every test, so the constructor opens a fresh file and Dispose closes and deletes it. The tests
 * cover settings with defaults, settings that survive reopening the file, payments deduplicated by
 * provider and external id, and today's payments with their order, fields and total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public sealed class DbTests : IDisposable
{
    /// <summary>
    /// A random name keeps parallel or leftover runs from sharing a file.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "mpn-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly DB db;

    public DbTests()
    {
        db = new DB(path);
    }

    public void Dispose()
    {
        // The database is disposed before the delete so the file is no longer open. This runs even
        // after a test has already disposed db itself, so a second Dispose must be harmless.
        db.Dispose();
        File.Delete(path);
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // Saving a key twice keeps the last value. For a key never saved, GetSetting returns its
        // second argument, as popup_seconds shows.
        db.SaveSetting("voice", "Sabina");
        db.SaveSetting("voice", "Helena");
        db.SaveSettings(new Dictionary<string, string> { ["win_width"] = "320", ["pet_enabled"] = "false" });

        Assert.Equal("Helena", db.GetSetting("voice", ""));
        Assert.Equal("320", db.GetSetting("win_width", "480"));
        Assert.Equal("false", db.GetSetting("pet_enabled", "true"));
        Assert.Equal("4.2", db.GetSetting("popup_seconds", "4.2"));
    }

    [Fact]
    public void SettingsSurviveReopeningTheFile()
    {
        db.SaveSetting("mp_token", "APP_USR-1");
        db.Dispose();

        using var reopened = new DB(path);
        Assert.Equal("APP_USR-1", reopened.GetSetting("mp_token", ""));
        // The first instance reports disposed after a second instance has opened the same file.
        Assert.True(db.IsDisposed);
    }

    [Fact]
    public void APaymentIsStoredOncePerProviderAndExternalId()
    {
        DateTime now = DateTime.Now;
        // The same provider and external id is refused the second time. The same id under an empty
        // provider counts as another payment, so the total is 100 + 50 = 150.
        Assert.True(db.InsertPayment("pvs-pvs", "7", now, 100, "Ana", "tip"));
        Assert.False(db.InsertPayment("pvs-pvs", "7", now, 100, "Ana", "tip"));
        Assert.True(db.InsertPayment("", "7", now, 50, "Luis", "qr"));

        Assert.Equal(2, db.GetTodayPayments().Count);
        Assert.Equal(150, db.GetTodayTotal());
    }

    [Fact]
    public void TodaysRowsAreNewestFirstAndLeaveOutOtherDays()
    {
        DateTime morning = DateTime.Today.AddHours(9);
        db.InsertPayment("", "a", morning, 10.5, "Ana", "first");
        db.InsertPayment("totalcoin", "b", morning.AddHours(2), 20, "Luis", "second");
        // One minute before today's midnight and tomorrow's midnight both fall outside today, so
        // only the 10.5 and 20 rows remain, for a total of 30.5.
        db.InsertPayment("", "c", DateTime.Today.AddMinutes(-1), 999, "Ayer", "yesterday");
        db.InsertPayment("", "d", DateTime.Today.AddDays(1), 999, "Mañana", "tomorrow");

        var rows = db.GetTodayPayments();

        Assert.Equal(2, rows.Count);
        // Rows are object arrays. Index 1 holds the date as text, 2 the amount as double, 3 the
        // payer name, 4 the provider, 5 the external id and 6 the last InsertPayment argument. The
        // newer row comes first.
        Assert.Equal(morning.AddHours(2), DateTime.Parse((string)rows[0][1]));
        Assert.Equal(20d, (double)rows[0][2]);
        Assert.Equal("Luis", rows[0][3]);
        Assert.Equal("totalcoin", rows[0][4]);
        Assert.Equal("b", rows[0][5]);
        Assert.Equal("second", rows[0][6]);
        Assert.Equal("", rows[1][4]);
        Assert.Equal(30.5, db.GetTodayTotal());
    }
}
