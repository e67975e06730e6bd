using System.Text.RegularExpressions;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Parser delle righe di log OpenVPN.
    /// </summary>
    public static class OpenVpnLogParser
    {
        private static readonly Regex IPV4 = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
        private static readonly Regex IFCONFIG_IP = new Regex(@"\bifconfig\s+(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");

        /// <summary>
        /// In every method here a null or empty line gives false, and Contains is ordinal and
        /// case-sensitive.
        /// </summary>
        public static bool IsConnected(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            // "Initialization Sequence Completed": sessione attiva.
            return line.Contains("Initialization Sequence Completed");
        }

        /// <summary>IP dell'adattatore TUN, se la riga e’ di quelle che lo comunicano:
        /// riga del driver TAP-Windows
        /// (“Notified TAP-Windows driver to set a DHCP IP/netmask of A.B.C.D/M”),
        /// righe di impostazione dell'indirizzo dell'adattatore, oppure
        /// “ifconfig A.B.C.D M”.</summary>
        public static bool TryGetVpnIp(string line, out string ip)
        {
            ip = null;
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            if (line.Contains("Notified TAP-Windows driver to set a DHCP IP/netmask of "))
            {
                Match match = IPV4.Match(line);
                if (match.Success)
                {
                    ip = match.Value;
                    return true;
                }
            }
            // Righe che riportano l'indirizzo impostato sull'adattatore.
            if (line.Contains("interface ip set address") || line.Contains("Set adapter") || line.Contains("SetAdapterIpAddress"))
            {
                Match match = IPV4.Match(line);
                if (match.Success)
                {
                    ip = match.Value;
                    return true;
                }
            }
            Match m = IFCONFIG_IP.Match(line);
            if (m.Success)
            {
                ip = m.Groups[1].Value;
                return true;
            }
            return false;
        }

        /// <summary>Riga di riavvio della sessione ("Restart"/"restarting").</summary>
        public static bool IsRestart(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            // "Restart" and "restarting" match, "RESTART" does not.
            return line.Contains("Restart") || line.Contains("restarting");
        }

        /// <summary>OpenVPN riprova la connessione: il tentativo di trasporto
        /// e' fallito ma ne segue un altro.</summary>
        public static bool IsConnectRetry(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            if (line.Contains("will try again in"))
            {
                return true;
            }
            // A connect line counts only when it also contains "failed".
            return (line.Contains("TCP: connect to [AF_INET]")
                    || line.Contains("TCP/UDP: connect to"))
                   && line.Contains("failed");
        }

        /// <summary>Il server ha rifiutato la credenziale.</summary>
        public static bool IsAuthFailed(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            return line.Contains("AUTH_FAILED") || line.Contains("auth-failure");
        }
    }
}
