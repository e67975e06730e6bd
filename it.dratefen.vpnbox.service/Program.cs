/*
 * Entry point of the broker executable. The first argument, lowercased, selects one of four
 * actions: service install or removal through sc.exe, adapter removal, or a console run that hosts
 * PipeServer until Enter is pressed. With no argument, or any other value, the process runs as the
 * service under the SCM.
 */
namespace it.dratefen.vpnbox.service
{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;
    using it.dratefen.logger;

    static class Program
    {
        static int Main(string[] args)
        {
            // The match ignores case: "--Install" works like "--install".
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (mode)
            {
                case "--install":
                    //  Il percorso resta tra virgolette anche per sc: con uno spazio non quotato
                    //  Windows proverebbe ad avviare prima un eseguibile troncato.
                    return Run("sc", "create " + GarneNia.SERVICE_NAME + " binPath= \"\\\"" + Process.GetCurrentProcess().MainModule.FileName + "\\\"\" start= auto DisplayName= \"GarneNia\"");
                case "--uninstall":
                    // The stop's exit code is ignored, so deletion is attempted even when the
                    // service was not running.
                    Run("sc", "stop " + GarneNia.SERVICE_NAME);
                    return Run("sc", "delete " + GarneNia.SERVICE_NAME);
                case "--remove-adapters":
                    TapManager.RemoveOwnAdapters();
                    return 0;
                case "--console":
                    //  Per i collaudi senza installare il servizio
                    Console.WriteLine("GarneNia in console. INVIO per terminare.");
                    // The console run skips the adapter setup and the file log that OnStart
                    // performs.
                    ConfigStore.EnsureLayout();
                    PipeServer broker = new PipeServer();
                    broker.Start();
                    Console.ReadLine();
                    broker.Stop();
                    return 0;
            }

            try
            {
                // Blocks until the service stops.
                ServiceBase.Run(new GarneNia());
            }
            catch (Exception exception)
            {
                Logger.Add(LogLevel.ERROR, "GarneNia non avviato [" + exception.Message + "]", exception);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Waits for the child without a timeout and returns its exit code.
        /// </summary>
        private static int Run(string file, string arguments)
        {
            //  sc.exe, nessuna shell: nessun avvio di cmd.exe nel percorso privilegiato.
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
