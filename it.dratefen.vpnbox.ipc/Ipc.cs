/*
 * Constants shared by the GUI and the broker; IpcMessage's factory methods copy these type,
 * command, event and version values into its Type, Command and Version fields.
 */
namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Costanti del protocollo IPC tra GUI e broker: nome della pipe, versione,
    /// tipi di messaggio, comandi, eventi e codici di errore.
    /// </summary>
    public static class Ipc
    {
        public const string PIPE_NAME = "DRATEFEN_VPN_BROKER_V1";
        /// <summary>
        /// Request, Success and Fail stamp this value; Log and StateEvent leave Version unset, so
        /// events arrive with 0.
        /// </summary>
        public const int PROTOCOL_VERSION = 1;

        /// <summary>
        /// These are the values of IpcMessage.Type. A RSP carries the Id of its request and Ok, and
        /// Fail also fills Error.
        /// </summary>
        public const string REQUEST = "REQ";
        public const string RESPONSE = "RSP";
        public const string EVENT = "EVT";

        public const string HELLO = "HELLO";
        public const string ATTACH = "ATTACH";
        public const string DETACH = "DETACH";
        public const string START_TUNNEL = "START_TUNNEL";
        public const string STOP_TUNNEL = "STOP_TUNNEL";
        public const string RESTART_TUNNEL = "RESTART_TUNNEL";
        public const string GET_STATUS = "GET_STATUS";
        public const string INSTALL_PERSISTENT = "INSTALL_PERSISTENT";
        public const string UNINSTALL_PERSISTENT = "UNINSTALL_PERSISTENT";
        public const string IS_PERSISTENT_CONFIGURED = "IS_PERSISTENT_CONFIGURED";
        public const string START_PERSISTENT = "START_PERSISTENT";
        public const string STOP_PERSISTENT = "STOP_PERSISTENT";
        public const string RESTART_PERSISTENT = "RESTART_PERSISTENT";
        public const string GET_PERSISTENT_STATE = "GET_PERSISTENT_STATE";
        public const string GET_LOG = "GET_LOG";

        /// <summary>
        /// Event names travel in the Command field of an EVT message. LOG fills Line; STATE fills
        /// State with a TunnelState name, plus Slot and an optional Ip.
        /// </summary>
        public const string EVENT_LOG = "LOG";
        public const string EVENT_STATE = "STATE";

        public const string ERROR_BUSY = "TUNNEL_BUSY";
        public const string ERROR_PROTOCOL = "PROTOCOL_MISMATCH";
        public const string ERROR_DENIED = "ACCESS_DENIED";
    }
}
