using System.Runtime.Serialization;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Stato del tunnel comunicato sulla pipe.
    /// </summary>
    public enum TunnelState
    {
        /// <summary>
        /// Sent as the member name, so renaming a member changes the wire value while reordering
        /// does not.
        /// </summary>
        Idle,
        Starting,
        Connected,
        Reconnecting,
        /// <summary>OpenVPN "will try again": un tentativo di trasporto
        /// e' fallito e ne segue un altro.</summary>
        ConnectRetry,
        AuthFailed,
        Disconnected,
        Failed,
    }

    /// <summary>Slot del tunnel.</summary>
    public enum TunnelSlot
    {
        /// <summary>
        /// Slot fields on the pipe are strings, not this enum.
        /// </summary>
        User,
        Service,
        Persistent,
    }

    /// <summary>
    /// Profilo di connessione trasportato sulla pipe. Solo dati grezzi.
    /// </summary>
    [DataContract]
    public class TunnelProfile
    {
        [DataMember(Name = "id", Order = 0)] public string Id { get; set; }
        [DataMember(Name = "slot", Order = 1)] public string Slot { get; set; }
        [DataMember(Name = "conf", Order = 2)] public string Conf { get; set; }
        [DataMember(Name = "ca", Order = 3)] public string Ca { get; set; }
        [DataMember(Name = "crt", Order = 4)] public string Crt { get; set; }
        /// <summary>
        /// Key and AuthSecret travel as plain JSON strings; only the pipe ACL limits who reads
        /// them.
        /// </summary>
        [DataMember(Name = "key", Order = 5)] public string Key { get; set; }
        [DataMember(Name = "ta", Order = 6)] public string Ta { get; set; }
        [DataMember(Name = "authUser", Order = 7)] public string AuthUser { get; set; }
        [DataMember(Name = "authSecret", Order = 8)] public string AuthSecret { get; set; }
        [DataMember(Name = "host", Order = 9)] public string Host { get; set; }
        /// <summary>
        /// Kept as a string; no numeric check happens here.
        /// </summary>
        [DataMember(Name = "port", Order = 10)] public string Port { get; set; }
        [DataMember(Name = "layer2", Order = 11)] public bool Layer2 { get; set; }

        public TunnelProfile()
        {
        }
    }
}
