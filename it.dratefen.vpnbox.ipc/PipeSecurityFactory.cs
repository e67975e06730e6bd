using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Sicurezza delle pipe: GUI non elevata e broker SYSTEM ai capi.
    /// </summary>
    public static class PipeSecurityFactory
    {
        /// <summary>
        /// Pipe del broker (<see cref="Ipc.PIPE_NAME"/>): owner SYSTEM, SYSTEM e
        /// Administrators con controllo completo, utenti interattivi in
        /// lettura/scrittura, accesso da rete negato.
        /// </summary>
        public static PipeSecurity CreateBrokerSecurity()
        {
            // Interactive users get data and attribute rights but not ChangePermissions,
            // TakeOwnership or Delete, so they cannot change the pipe's security.
            PipeSecurity pipeSecurity = new PipeSecurity();
            // Well-known local SIDs need no domain SID, hence null.
            SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier interactiveSid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            SecurityIdentifier networkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);

            // SYSTEM as owner keeps a non-elevated client from taking ownership and rewriting the
            // ACL.
            pipeSecurity.SetOwner(systemSid);
            pipeSecurity.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(adminsSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Client non elevato: lettura/scrittura di dati e attributi.
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                interactiveSid,
                PipeAccessRights.Read | PipeAccessRights.Write | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions
                | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
            // Deny entries are ordered before allow entries, so a network logon is refused even
            // when it also belongs to Administrators.
            pipeSecurity.AddAccessRule(new PipeAccessRule(networkSid, PipeAccessRights.FullControl, AccessControlType.Deny));
            return pipeSecurity;
        }

        /// <summary>
        /// Pipe di istanza singola nel contesto utente: solo l'utente corrente e
        /// Administrators, accesso da rete negato.
        /// </summary>
        public static PipeSecurity CreateSingleInstanceSecurity()
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            // SID of the process user; an elevated run of the same user has the same SID.
            SecurityIdentifier ownerSid = WindowsIdentity.GetCurrent().User;
            SecurityIdentifier adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier networkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(ownerSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(adminsSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(networkSid, PipeAccessRights.FullControl, AccessControlType.Deny));
            return pipeSecurity;
        }
    }
}
