/*
 * Runs the built service executable end to end as child processes: install, start under
 * mono-service, wait until an IPC client gets a HELLO reply, uninstall, then remove adapters.
 * Every check reads files in the directory returned by Broker.NewProgramData, which record the
 * service registration and the adapter list. The steps must run in this order because each check
 * depends on the state the previous step left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using it.dratefen.vpnbox.ipc;
using it.dratefen.vpnbox.service;
using Xunit;

namespace it.dratefen.vpnbox.tests
{
    public class ProgramTests
    {
        private static readonly string EXE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarneNia.exe");

        private static int Run(string file, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            using (Process process = Process.Start(startInfo))
            {
                // Waits for the child to end so ExitCode is valid, because the caller asserts on
                // it directly.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ServiceInstallsRunsUninstallsAndRemovesItsAdapters()
        {
            string data = Broker.NewProgramData();

            // The registration line must carry a quoted binPath and automatic start, so the
            // service comes back on boot.
            Assert.Equal(0, Run("mono", "\"" + EXE + "\" --install"));
            Assert.Matches("binPath= \"[^\"]+\" start= auto", File.ReadAllText(Path.Combine(data, "sc-services")));
            Assert.Equal(0, Run("mono-service", "-l:\"" + Path.Combine(data, "GarneNia.lock") + "\" \"" + EXE + "\""));
            // A TimeoutException while connecting means the service is not listening yet, so the
            // lambda returns false and the check is tried again instead of failing the test.
            Assert.True(Broker.Until(() =>
            {
                try
                {
                    using (Client client = new Client())
                    {
                        return client.Send(Ipc.HELLO).Ok;
                    }
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }));
            // Starting the service leaves three adapters listed.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(data, "tap-adapters")).Length);

            //  --uninstall ferma il servizio (sc stop) e lo cancella.
            Assert.Equal(0, Run("mono", "\"" + EXE + "\" --uninstall"));
            Assert.True(Broker.Until(() => File.Exists(ServiceLog.File()) && File.ReadAllText(ServiceLog.File()).Contains("GarneNia: arresto")));
            Assert.True(Broker.Closed());
            // A second uninstall must fail because the service no longer exists.
            Assert.NotEqual(0, Run("mono", "\"" + EXE + "\" --uninstall"));

            Assert.Equal(0, Run("mono", "\"" + EXE + "\" --remove-adapters"));
            // The adapter list file must still exist after removal, but it must be empty.
            Assert.Empty(File.ReadAllLines(Path.Combine(data, "tap-adapters")));
        }
    }
}
