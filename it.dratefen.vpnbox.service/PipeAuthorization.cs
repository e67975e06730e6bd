/*
 * Decides whether a pipe client may drive the broker. Authorize runs its checks in order: it gets
 * the client's process id from the pipe handle, tests group membership under the client's own
 * identity, requires a non-zero session, and checks the executable's folder and Authenticode
 * signature. Every failing check goes through Verdict. Verdict rejects the client only when
 * EnforceAuthorization is set; otherwise it logs a warning and lets the client through.
 */
namespace it.dratefen.vpnbox.service
{
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using it.dratefen.logger;
    using it.dratefen.vpnbox.ipc;

    //  Chi e' in grado di far guidare al broker il routing della macchina?
    //  La DACL del pipe limita a chi appartiene al gruppo autorizzato.
    //  Il controllo del processo serve a chi vi appartiene gia': il gruppo
    //  puo' contenere tutti gli utenti autenticati e in un PC condiviso chiunque
    //  potrebbe altrimenti comandare il broker.
    public static class PipeAuthorization
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        /// <summary>
        /// Returns true to accept the client. Reason carries the first failed check, or stays null
        /// when all checks pass. Checking stops at the first failure, so a client outside the group
        /// never has its image path read.
        /// </summary>
        public static bool Authorize(NamedPipeServerStream pipe, BrokerConfig config, out string reason)
        {
            reason = null;

            uint clientPid;
            try
            {
                // The native call takes the raw handle and yields the process id of the process on
                // the other end of this connection.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out clientPid))
                {
                    reason = "PID del chiamante non ottenibile";
                    return Verdict(config, reason);
                }
            }
            catch (Exception exception)
            {
                reason = "PID del chiamante non ottenibile [" + exception.Message + "]";
                return Verdict(config, reason);
            }

            if (!InAuthorizedGroup(pipe, config.AuthorizedGroup, out reason))
            {
                return Verdict(config, reason);
            }

            uint sessionId;
            // A failed lookup and session 0 both lead to the same rejection.
            if (!ProcessIdToSessionId(clientPid, out sessionId) || sessionId == 0)
            {
                //  la sessione 0 e' quella dei servizi
                reason = "chiamante in sessione " + sessionId;
                return Verdict(config, reason);
            }

            if (!IsTrustedCaller(clientPid, config, out reason))
            {
                return Verdict(config, reason);
            }

            return true;
        }

        /// <summary>
        /// Holds the enforcement switch in one place. With enforcement on, it logs an error and
        /// returns false (rejected). With enforcement off, it logs a warning and returns true.
        /// </summary>
        private static bool Verdict(BrokerConfig config, string reason)
        {
            if (config.EnforceAuthorization)
            {
                Logger.Add(LogLevel.ERROR, "BROKER: chiamante rifiutato (" + reason + ")", null);
                return false;
            }

            //  Con il controllo disattivato non si blocca nessun client: si dice
            //  quello che si sarebbe bloccato, perche' si possa attivare con cognizione
            Logger.Add(LogLevel.WARNING, "BROKER: chiamante accettato ma non conforme (" + reason + ") - controlli non attivi", null);
            return true;
        }

        private static bool InAuthorizedGroup(NamedPipeServerStream pipe, string group, out string reason)
        {
            reason = null;
            try
            {
                bool member = false;
                //  Verifica eseguita con l'identita' del chiamante
                pipe.RunAsClient(delegate
                {
                    // Inside RunAsClient the thread impersonates the client, so GetCurrent returns
                    // the caller's token rather than the service account's.
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        member = new WindowsPrincipal(identity).IsInRole(group);
                    }
                });

                if (member)
                {
                    return true;
                }
                reason = "chiamante non appartiene a " + group;
                return false;
            }
            catch (Exception exception)
            {
                // Any exception during impersonation or the role check counts as not a member.
                reason = "gruppo del chiamante non verificabile [" + exception.Message + "]";
                return false;
            }
        }

        /// <summary>
        /// Reads the full path of the client's main module and requires it to lie under
        /// OpenVpn.PATH_APP. It then requires a valid Authenticode signature, checked with the
        /// configured revocation mode. When SignerOrganization is set, the signature's organisation
        /// must also match it.
        /// </summary>
        private static bool IsTrustedCaller(uint pid, BrokerConfig config, out string reason)
        {
            reason = null;
            try
            {
                string image;
                using (Process process = Process.GetProcessById((int)pid))
                {
                    image = process.MainModule.FileName;
                }

                //  La cartella dell'applicazione e' scrivibile solo dagli amministratori
                if (!image.StartsWith(OpenVpn.PATH_APP(), StringComparison.OrdinalIgnoreCase))
                {
                    // The test is a plain prefix match on the path string, ignoring case.
                    reason = "chiamante fuori dalla cartella dell'applicazione: " + image;
                    return false;
                }

                Authenticode.Result signature = Authenticode.Verify(image, config.Revocation());
                if (!signature.Signed)
                {
                    reason = "firma del chiamante non valida: " + signature.Detail;
                    return false;
                }

                string expected = config.SignerOrganization;
                if (!string.IsNullOrEmpty(expected))
                {
                    // The comparison ignores case and surrounding spaces: an expected " x "
                    // matches a signed "X". A missing organisation compares as empty, so it fails
                    // whenever an organisation is expected.
                    if (!string.Equals(expected.Trim(), (signature.Organization ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "editore inatteso: atteso \"" + expected + "\", trovato \"" + (signature.Organization ?? "(nessuno)") + "\"";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                // Any failure, such as a process that has already exited or whose modules cannot
                // be read, rejects the caller.
                reason = "chiamante non verificabile [" + exception.Message + "]";
                return false;
            }
        }
    }
}
