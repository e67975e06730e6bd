namespace it.dratefen.vpnbox.service
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;

    //  Firma Authenticode di un file: WinVerifyTrust con WINTRUST_ACTION_GENERIC_VERIFY_V2
    //  e, se la firma e' valida, l'organizzazione (O=) del certificato del firmatario.
    public static class Authenticode
    {
        //  Valori di WINTRUST_DATA.fdwRevocationChecks.
        public enum Revocation : uint
        {
            None = 0,
            WholeChain = 1,
        }

        public class Result
        {
            public bool Signed { get; set; }
            public string Detail { get; set; }
            public string Organization { get; set; }
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
        private const uint WTD_REVOCATION_CHECK_CHAIN = 0x40;

        private static readonly Regex ORGANIZATION = new Regex("(?:^|,)\\s*O=(\"(?:[^\"]|\"\")*\"|[^,]*)");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, [In] ref WINTRUST_DATA data);

        public static Result Verify(string path, Revocation revocation)
        {
            WINTRUST_FILE_INFO file = new WINTRUST_FILE_INFO();
            file.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            file.pcwszFilePath = path;

            IntPtr filePointer = Marshal.AllocHGlobal((int)file.cbStruct);
            try
            {
                Marshal.StructureToPtr(file, filePointer, false);
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = (uint)revocation;
                data.dwProvFlags = revocation == Revocation.None ? WTD_REVOCATION_CHECK_NONE : WTD_REVOCATION_CHECK_CHAIN;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = filePointer;

                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                if (status != 0)
                {
                    return new Result { Signed = false, Detail = "WinVerifyTrust 0x" + status.ToString("X8") };
                }
            }
            finally
            {
                Marshal.DestroyStructure(filePointer, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(filePointer);
            }

            Result result = new Result { Signed = true, Detail = "firma valida" };
            using (X509Certificate certificate = X509Certificate.CreateFromSignedFile(path))
            {
                Match match = ORGANIZATION.Match(certificate.Subject);
                if (match.Success)
                {
                    result.Organization = match.Groups[1].Value.Trim().Trim('"').Replace("\"\"", "\"");
                }
            }
            return result;
        }
    }
}
