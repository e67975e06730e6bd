namespace it.dratefen.vpnbox.service
{
    using System;
    using System.IO;

    //  Percorsi dell'applicazione e di OpenVPN.
    public static class OpenVpn
    {
        //  Cartella dell'eseguibile del service.
        public static string PATH_APP()
        {
            return Path.GetDirectoryName(typeof(OpenVpn).Assembly.Location);
        }

        public static string PATH_INSTALL()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "OpenVPN");
        }

        public static string PATH_EXE()
        {
            return Path.Combine(PATH_INSTALL(), "bin", "openvpn.exe");
        }
    }
}
