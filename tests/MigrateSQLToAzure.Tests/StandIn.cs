/*
 * Starts the server's start.sh under bash for one test and blocks until it prints Ready. On
 * Dispose it stops the process and clears pooled connections, so the next test starts fresh.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MigrateSQLToAzure.Tests
{
    /// <summary>
    /// Runs the SQL Server stand-in of stubs/SqlServer with its shipped config, fresh for each test.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;

        public StandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the first folder that holds stubs.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            process = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "SqlServer", "start.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line;
            // Reads output until a line starting with Ready; a null line means the output ended
            // first.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Ready"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            // The rest of the output is drained on a background thread so a full pipe doesn't
            // block the server.
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            // Pooled connections lead to the stopped servers.
            SqlConnection.ClearAllPools();
        }
    }
}
