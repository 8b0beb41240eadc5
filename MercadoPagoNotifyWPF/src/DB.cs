/*
 * Keeps the app's settings and received payments in a single SQLite file, opened in the
 * constructor, which also creates the tables when they are absent. Settings form a key-value table
 * written by upsert. Payments are deduplicated on the (provider, external_id) pair, so storing the
 * same payment twice adds no row, and InsertPayment reports that case as false. Times are stored
 * as invariant "yyyy-MM-dd HH:mm:ss" text, which sorts in time order. That lets the today queries
 * compare strings against a range from today's midnight up to tomorrow's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// The app's local store: settings and payments in one SQLite file. One connection is shared,
    /// and every call takes the lock, so the UI thread and the poller can use it at once.
    /// </summary>
    public class DB : IDisposable
    {
        /// <summary>
        /// These setting keys are also used by Const and Poller. The email and app password keys
        /// keep a totalcoin prefix, so changing these strings would leave existing stored values
        /// under the old keys.
        /// </summary>
        public const string GmailUserEmail = "totalcoin_email";
        public const string GmailAppPasswordProtected = "totalcoin_app_password";
        public const string GmailTokenProtected = "gmail_oauth_refresh_token";

        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly object gate = new object();
        private readonly SqliteConnection connection;

        public bool IsDisposed { get; private set; }

        public DB(string path = null)
        {
            // With no path, the file goes under the per-user local application data folder. The
            // folder is created first because SQLite does not create missing directories.
            if (path == null)
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MercadoPagoNotifyWPF");
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, "data.db");
            }

            // With pooling off, disposing the connection closes the file instead of keeping it
            // open in a pool.
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            // IF NOT EXISTS lets this run on every start against an existing file. It never alters
            // a table that already exists, so a column added here does not reach databases created
            // earlier. InsertPayment's OR IGNORE relies on the UNIQUE pair.
            Execute(
                "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);" +
                "CREATE TABLE IF NOT EXISTS payments (" +
                " id INTEGER PRIMARY KEY AUTOINCREMENT," +
                " paid_at TEXT NOT NULL," +
                " amount REAL NOT NULL," +
                " sender TEXT NOT NULL DEFAULT ''," +
                " provider TEXT NOT NULL DEFAULT ''," +
                " external_id TEXT NOT NULL," +
                " concept TEXT NOT NULL DEFAULT ''," +
                " UNIQUE (provider, external_id));" +
                "CREATE INDEX IF NOT EXISTS payments_paid_at ON payments (paid_at);");
        }

        public string GetSetting(string key, string defaultValue)
        {
            lock (gate)
            {
                using (var command = Command("SELECT value FROM settings WHERE key = $key", ("$key", key)))
                {
                    // ExecuteScalar gives null when no row matches, and the pattern test turns
                    // that into defaultValue. SaveSettings writes null as an empty string, so a
                    // saved empty value comes back as empty, not as the default.
                    return command.ExecuteScalar() is string value ? value : defaultValue;
                }
            }
        }

        public void SaveSetting(string key, string value)
        {
            SaveSettings(new Dictionary<string, string> { { key, value } });
        }

        public void SaveSettings(Dictionary<string, string> values)
        {
            lock (gate)
            {
                // All pairs go through one transaction. If a write throws before Commit, disposing
                // the uncommitted transaction rolls back the pairs already written.
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var pair in values)
                    {
                        using (var command = Command(
                            "INSERT INTO settings (key, value) VALUES ($key, $value) " +
                            "ON CONFLICT (key) DO UPDATE SET value = excluded.value",
                            ("$key", pair.Key), ("$value", pair.Value ?? "")))
                        {
                            // Microsoft.Data.Sqlite requires a command on a connection with an
                            // open transaction to be enlisted in it. Without this line,
                            // ExecuteNonQuery throws.
                            command.Transaction = transaction;
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Stores a payment and returns true, or returns false when the same provider and external
        /// id are already stored.
        /// </summary>
        public bool InsertPayment(string provider, string externalId, DateTime paidAt, double amount, string sender, string concept)
        {
            lock (gate)
            {
                using (var command = Command(
                    "INSERT OR IGNORE INTO payments (paid_at, amount, sender, provider, external_id, concept) " +
                    "VALUES ($paidAt, $amount, $sender, $provider, $externalId, $concept)",
                    ("$paidAt", paidAt.ToString(DateFormat, CultureInfo.InvariantCulture)),
                    ("$amount", amount),
                    ("$sender", sender ?? ""),
                    ("$provider", provider ?? ""),
                    ("$externalId", externalId),
                    ("$concept", concept ?? "")))
                {
                    // OR IGNORE turns a duplicate (provider, external_id) into a statement that
                    // changes no row, so the result is 0 instead of an exception. For example, the
                    // same Mercado Pago id seen in two rounds gives true, then false.
                    return command.ExecuteNonQuery() == 1;
                }
            }
        }

        /// <summary>
        /// Today's payments, newest first. Each row is id, date and time, amount, sender, provider,
        /// external id, concept.
        /// </summary>
        public List<object[]> GetTodayPayments()
        {
            var rows = new List<object[]>();
            lock (gate)
            {
                // The id DESC tiebreak orders payments stamped in the same second by the order
                // they were stored, with the later one first.
                using (var command = TodayCommand(
                    "SELECT id, paid_at, amount, sender, provider, external_id, concept FROM payments " +
                    "WHERE paid_at >= $from AND paid_at < $to ORDER BY paid_at DESC, id DESC"))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // This column order is the row layout callers index into. The text columns
                        // are NOT NULL, so GetString meets no nulls here.
                        rows.Add(new object[]
                        {
                            reader.GetInt64(0), reader.GetString(1), reader.GetDouble(2), reader.GetString(3),
                            reader.GetString(4), reader.GetString(5), reader.GetString(6)
                        });
                    }
                }
            }
            return rows;
        }

        public double GetTodayTotal()
        {
            lock (gate)
            {
                // SUM over no rows is NULL, and COALESCE turns that into 0 so there is a number to
                // convert.
                using (var command = TodayCommand("SELECT COALESCE(SUM(amount), 0) FROM payments WHERE paid_at >= $from AND paid_at < $to"))
                {
                    return Convert.ToDouble(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Dispose runs under the lock, so a query in progress finishes before the
                // connection closes. A second call returns here.
                if (IsDisposed) return;
                IsDisposed = true;
                connection.Dispose();
            }
        }

        private SqliteCommand TodayCommand(string sql)
        {
            // Gives the range from today's midnight up to, but not including, tomorrow's midnight.
            // With the fixed format, a payment at 23:59:59 today sorts below tomorrow's "00:00:00"
            // string and is counted.
            return Command(sql,
                ("$from", DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture)),
                ("$to", DateTime.Today.AddDays(1).ToString(DateFormat, CultureInfo.InvariantCulture)));
        }

        private SqliteCommand Command(string sql, params (string name, object value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Values are bound by parameter name, so no value is ever pasted into the SQL text.
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            return command;
        }

        private void Execute(string sql)
        {
            using (var command = Command(sql))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
