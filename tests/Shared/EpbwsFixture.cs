// Test fixture linked into the test projects: starts the SQL Server stand-in (fresh database from
// 001_ClientService/src/Database/epb.sql, then tests/Shared/seed.sql), the Mailgun stand-in and the
// epbws host as mono processes from their bin/Debug/net48 folders, and ends all three. The keys are
// those of seed.sql.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace EpbTests
{
    /// <summary>
    /// xunit creates this once per test class that uses IClassFixture and disposes it afterwards.
    /// The constants name the rows and devices the seed script creates, so tests can refer to them.
    /// </summary>
    public sealed class EpbwsFixture : IDisposable
    {
        public const string ServiceUrl = "http://127.0.0.1:8088/epbws.svc";
        public const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=epb;User ID=sa;Password=standin;Encrypt=false";
        public const string MessagingConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=epbMessaging;User ID=sa;Password=standin;Encrypt=false";
        public const string ClientGuid = "11111111-1111-1111-1111-111111111111";         // ClientsId 1, active
        public const string InactiveClientGuid = "22222222-2222-2222-2222-222222222222"; // ClientsId 2, inactive
        public const int ClientId = 1;
        public const string MachineGuid1 = "aaaaaaaa-0000-0000-0000-000000000001";       // user 1, Ann Lee
        public const string MachineGuid2 = "aaaaaaaa-0000-0000-0000-000000000002";       // user 2, Bob Ray
        public const int UserId1 = 1, UserId2 = 2;
        public const int ButtonId1 = 1; // SMS to SmsNumber1/2, email to ButtonEmail; received by MachineGuid2 only
        public const int ButtonId2 = 2; // no receivers of any kind
        public const string SmsNumber1 = "+15550000001", SmsNumber2 = "+15550000002", ButtonEmail = "guard@client.example";

        /// <summary>
        /// Temporary files that tests read to see what was sent. Every started process gets the
        /// outbox path through SMS_OUTBOX; the mail process gets the mailbox through --mailbox.
        /// </summary>
        public string SmsOutbox { get; } = Path.GetTempFileName();
        public string Mailbox { get; } = Path.GetTempFileName();
        /// <summary>
        /// A unique database file per fixture, so two fixtures never share data.
        /// </summary>
        private readonly string dbFile = Path.Combine(Path.GetTempPath(), "epb-" + Guid.NewGuid().ToString("N") + ".db");
        private Process standIn, mailgun, host;

        public EpbwsFixture()
        {
            // Not Assembly.Location: xunit shadow-copies the test assembly.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "epb.sln"))) root = root.Parent;
            // Paths are resolved against the first ancestor folder that contains epb.sln, found by
            // the loop above.
            string Repo(string path) => Path.Combine(root.FullName, path);
            try
            {
                // Order matters: the database process must be up with the schema loaded before the
                // seed runs, and the service host starts last, against a seeded database.
                standIn = Start(Repo("stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe"), "--port 14330 --schema \""
                    + Repo("001_ClientService/src/Database/epb.sql") + "\" --db \"" + dbFile + "\"", "SQL Server stand-in listening on");
                // The seed goes into the fresh schema through the same connection string the tests
                // use.
                Sql(File.ReadAllText(Repo("tests/Shared/seed.sql")));
                mailgun = Start(Repo("stubs/Mailgun/bin/Debug/net48/MailgunStandIn.exe"), "--port 8089 --key key-standin --mailbox \""
                    + Mailbox + "\"", "Mailgun stand-in listening on");
                host = Start(Repo("001_ClientService/host/bin/Debug/net48/ClientServiceHost.exe"), "", "epbws listening on");
            }
            catch
            {
                // Partly started processes are stopped and the temporary files removed before
                // rethrowing, since a constructor that throws leaves no object for xunit to
                // dispose.
                Dispose();
                throw;
            }
        }

        // The pairs alternate a parameter's name and its value.
        public void Sql(string batch, params object[] nameValues)
        {
            // Each call opens and closes its own connection.
            using (var connection = new SqlConnection(ConnectionString))
            using (var cmd = Command(batch, connection, nameValues))
            {
                connection.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public DataTable Query(string sql, params object[] nameValues)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(ConnectionString))
                new SqlDataAdapter(Command(sql, connection, nameValues)).Fill(table);
            return table;
        }

        private static SqlCommand Command(string sql, SqlConnection connection, object[] nameValues)
        {
            var cmd = new SqlCommand(sql, connection);
            // Steps two at a time: ("@id", 5) adds parameter @id with value 5. An odd count leaves
            // the last name without a value and throws IndexOutOfRangeException.
            for (int i = 0; i < nameValues.Length; i += 2)
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
            return cmd;
        }

        public void Dispose()
        {
            // Stops the processes in reverse start order, host first. Each stop is guarded, so a
            // process that already exited or never started holds up neither the others nor the
            // file cleanup.
            foreach (var p in new[] { host, mailgun, standIn })
                try { p?.Kill(); p?.WaitForExit(5000); } catch { }
            try { File.Delete(dbFile); File.Delete(SmsOutbox); File.Delete(Mailbox); } catch { }
        }

        private Process Start(string exe, string args, string readyLine)
        {
            // Runs the executable under mono with its own folder as working directory. Output is
            // redirected so readiness can be detected, and stdin is redirected too.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            psi.EnvironmentVariables["SMS_OUTBOX"] = SmsOutbox;
            var p = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            var output = new StringBuilder();
            // Standard output and error feed one handler, which keeps every line for the error
            // message. The first line containing readyLine signals readiness; e.Data is null at
            // end of stream.
            DataReceivedEventHandler onLine = (s, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                if (e.Data != null && e.Data.Contains(readyLine)) ready.Set();
            };
            p.OutputDataReceived += onLine;
            p.ErrorDataReceived += onLine;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Waits up to 300 times 200 ms, about a minute, and stops early once the process is
            // ready or has exited.
            for (int i = 0; i < 300 && !ready.Wait(200) && !p.HasExited; i++) { }
            // A process that is still running but never became ready is killed, so it does not
            // outlive the failed start.
            if (!ready.IsSet && !p.HasExited) p.Kill();
            // A timeout and an early exit both throw with the collected output. The lock stops the
            // handler from appending while the message is built.
            if (!ready.IsSet) lock (output) throw new InvalidOperationException(exe + " did not get ready:\n" + output);
            return p;
        }
    }
}
