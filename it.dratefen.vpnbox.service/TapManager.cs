namespace it.dratefen.vpnbox.service
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using it.dratefen.logger;
    using it.dratefen.vpnbox.ipc;

    //  Adattatori TAP del prodotto, uno per slot, gestiti con tapctl.exe di OpenVPN.
    //  "tapctl list" stampa un adattatore per riga: {GUID}<TAB>Nome.
    public static class TapManager
    {
        private const string PREFIX = "Dratefen VPN ";

        private static readonly object sync = new object();

        public static string EnsureAdapter(TunnelSlot slot)
        {
            // For example, the Persistent slot gives "Dratefen VPN Persistent".
            string name = PREFIX + slot;
            // Listing and creating happen under one lock, so two concurrent calls for the same
            // slot do not both create the adapter.
            lock (sync)
            {
                if (Array.IndexOf(List(), name) < 0)
                {
                    Tapctl("create --name \"" + name + "\"");
                    Logger.Add(LogLevel.INFORMATION, "TAP: creato l'adattatore " + name, null);
                }
            }
            return name;
        }

        public static void RemoveOwnAdapters()
        {
            lock (sync)
            {
                foreach (string name in List())
                {
                    // The ordinal prefix check means only this product's adapters are deleted.
                    if (name.StartsWith(PREFIX, StringComparison.Ordinal))
                    {
                        Tapctl("delete \"" + name + "\"");
                        Logger.Add(LogLevel.INFORMATION, "TAP: rimosso l'adattatore " + name, null);
                    }
                }
            }
        }

        private static string[] List()
        {
            // Blank lines are dropped by RemoveEmptyEntries.
            string[] rows = Tapctl("list").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < rows.Length; index++)
            {
                int tab = rows[index].IndexOf('\t');
                // A row with no tab gives IndexOf -1, and the whole trimmed row is taken as the
                // name.
                rows[index] = rows[index].Substring(tab + 1).Trim();
            }
            return rows;
        }

        private static string Tapctl(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(OpenVpn.PATH_INSTALL(), "bin", "tapctl.exe"), arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws with the arguments and the combined output, so callers
                // such as Start fail rather than run without an adapter.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tapctl " + arguments + " (exit " + process.ExitCode + "): " + (output + errors).Trim());
                }
                return output;
            }
        }
    }
}
