namespace it.dratefen.vpnbox.service
{
    using System;
    using System.IO;
    using System.Text;
    using it.dratefen.vpnbox.ipc;

    //  Cartelle del broker sotto %ProgramData%\Dratefen\VpnBox: una per slot con il
    //  profilo .ovpn e le credenziali, e logs con il log di openvpn e quello del broker.
    public static class ConfigStore
    {
        private static readonly object sync = new object();

        public static string Root()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Dratefen", "VpnBox");
        }

        public static void EnsureLayout()
        {
            foreach (TunnelSlot slot in Enum.GetValues(typeof(TunnelSlot)))
            {
                Directory.CreateDirectory(SlotDir(slot));
            }
            Directory.CreateDirectory(LogsDir());
        }

        public static string LogsDir()
        {
            return Path.Combine(Root(), "logs");
        }

        private static string SlotDir(TunnelSlot slot)
        {
            return Path.Combine(Root(), slot.ToString());
        }

        public static string OvpnFile(TunnelSlot slot)
        {
            return Path.Combine(SlotDir(slot), "profile.ovpn");
        }

        private static string AuthFile(TunnelSlot slot)
        {
            return Path.Combine(SlotDir(slot), "auth.txt");
        }

        public static bool HasProfile(TunnelSlot slot)
        {
            return File.Exists(OvpnFile(slot));
        }

        //  Il profilo ricevuto dalla GUI, sanitizzato (ogni riga termina con LF), con i campi strutturati in coda.
        public static string WriteProfile(TunnelProfile profile, TunnelSlot slot)
        {
            StringBuilder conf = new StringBuilder(OvpnConfigSanitizer.Sanitize(profile.Conf, profile.Id) ?? "");
            if (!String.IsNullOrEmpty(profile.Host))
            {
                conf.Append("remote ").Append(profile.Host).Append(' ').Append(profile.Port).Append('\n');
            }
            conf.Append(profile.Layer2 ? "dev tap\n" : "dev tun\n");
            Inline(conf, "ca", profile.Ca);
            Inline(conf, "cert", profile.Crt);
            Inline(conf, "key", profile.Key);
            Inline(conf, "tls-auth", profile.Ta);

            string auth = AuthFile(slot);
            if (!String.IsNullOrEmpty(profile.AuthUser))
            {
                File.WriteAllText(auth, profile.AuthUser + "\n" + profile.AuthSecret + "\n");
                //  Nei file di OpenVPN la barra rovesciata e' un carattere di escape.
                conf.Append("auth-user-pass \"").Append(auth.Replace("\\", "\\\\")).Append("\"\n");
            }

            string ovpn = OvpnFile(slot);
            File.WriteAllText(ovpn, conf.ToString());
            return ovpn;
        }

        private static void Inline(StringBuilder conf, string tag, string content)
        {
            if (String.IsNullOrEmpty(content))
            {
                return;
            }
            conf.Append('<').Append(tag).Append(">\n").Append(content.TrimEnd('\r', '\n')).Append("\n</").Append(tag).Append(">\n");
        }

        //  Profilo e credenziali dello slot; i log restano.
        public static void Wipe(TunnelSlot slot)
        {
            File.Delete(OvpnFile(slot));
            File.Delete(AuthFile(slot));
        }

        //  Il file che openvpn scrive con --log.
        public static string RawLogFile(TunnelSlot slot)
        {
            return Path.Combine(LogsDir(), "openvpn-" + slot + ".log");
        }

        private static string LogFile(TunnelSlot slot)
        {
            return Path.Combine(LogsDir(), slot + ".log");
        }

        public static void AppendLog(TunnelSlot slot, string line)
        {
            lock (sync)
            {
                File.AppendAllText(LogFile(slot), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8);
            }
        }

        public static string ReadLog(TunnelSlot slot)
        {
            lock (sync)
            {
                return File.Exists(LogFile(slot)) ? File.ReadAllText(LogFile(slot), Encoding.UTF8) : "";
            }
        }
    }
}
