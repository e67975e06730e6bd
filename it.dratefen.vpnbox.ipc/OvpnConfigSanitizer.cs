using System;
using System.Collections.Generic;
using System.Text;
using it.dratefen.logger;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Sanitizzazione dei file .ovpn importati: scarta le direttive che eseguono
    /// script, caricano librerie, includono altri file, scrivono file (log, stato, pid) o cambiano
    /// processo e canale di management; rimuove quelle
    /// legate alla macchina (user, group, dev-node, comp-noadapt). I blocchi
    /// &lt;tag&gt; ... &lt;/tag&gt; e tutto il resto passano invariati.
    /// </summary>
    public static class OvpnConfigSanitizer
    {
        private const string MANAGEMENT_PREFIX = "management";

        private static readonly HashSet<string> REJECTED = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "up", "down", "route-up", "route-pre-down", "ipchange",
            "tls-verify", "tls-crypt-v2-verify", "client-connect", "client-disconnect",
            "learn-address", "auth-user-pass-verify", "plugin", "script-security",
            "log", "log-append", "daemon", "service", "cd", "chroot",
            "status", "writepid", "config", "replay-persist",
            "engine", "providers", "pkcs11-providers",
        };

        private static readonly HashSet<string> REMOVED = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user", "group", "dev-node", "comp-noadapt",
        };

        /// <summary>Versione sanitizzata del contenuto (origin: solo per il log).
        /// Anche le direttive "management..." sono scartate.</summary>
        public static string Sanitize(string conf, string origin)
        {
            if (string.IsNullOrEmpty(conf))
            {
                return conf;
            }
            StringBuilder result = new StringBuilder();
            bool opaque = false;
            foreach (string raw in conf.Split('\n'))
            {
                string row = raw.TrimEnd('\r');
                string directive = Directive(row);
                if (opaque)
                {
                    result.Append(row).Append('\n');
                    if (directive.StartsWith("</"))
                    {
                        opaque = false;
                    }
                    continue;
                }
                if (directive.StartsWith("<") && !directive.StartsWith("</"))
                {
                    opaque = true;
                    result.Append(row).Append('\n');
                    continue;
                }
                if (directive.Length == 0)
                {
                    result.Append(row).Append('\n');
                }
                else if (REJECTED.Contains(directive)
                         || directive.StartsWith(MANAGEMENT_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Add(LogLevel.WARNING, "OVPN CONF [" + origin + "]: riga scartata \""
                                               + row.Trim() + "\"");
                }
                else if (REMOVED.Contains(directive))
                {
                    Logger.Add(LogLevel.INFORMATION, "OVPN CONF [" + origin + "]: riga rimossa \""
                                                     + row.Trim() + "\"");
                }
                else
                {
                    result.Append(row).Append('\n');
                }
            }
            return result.ToString();
        }

        /// Direttiva = primo campo di una riga utile, senza l'eventuale prefisso "--".
        private static string Directive(string row)
        {
            string text = row.Trim();
            if (text.Length == 0 || text[0] == '#' || text[0] == ';')
            {
                return "";
            }
            int sep = text.IndexOfAny(new char[] { ' ', '\t' });
            string name = sep < 0 ? text : text.Substring(0, sep);
            //  Un nome tra virgolette e' lo stesso nome: OpenVPN le toglie.
            if (text[0] == '"' || text[0] == '\'')
            {
                int end = text.IndexOf(text[0], 1);
                name = end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
            }
            return name.StartsWith("--") ? name.Substring(2) : name;
        }
    }
}
