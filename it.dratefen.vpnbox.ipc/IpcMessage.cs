using System.Runtime.Serialization;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Modello semplice richiesta/risposta + eventi, serializzato a righe JSON
    /// (<see cref="System.Runtime.Serialization.Json.DataContractJsonSerializer"/>) su <see cref="IpcChannel"/>.
    /// Nessun oggetto complesso su pipe.
    ///
    /// Tipi messaggio (<see cref="IpcMessage.Type"/>):
    ///   "REQ" richiesta con <see cref="IpcMessage.Command"/> e id per correlare la risposta
    ///   "RSP" risposta a una richiesta ("ok"/"error")
    ///   "EVT" evento non richiesto: command = "LOG" (line) oppure command = "STATE" (state, slot)
    /// </summary>
    [DataContract]
    public class IpcMessage
    {
        /// <summary>
        /// Name is the JSON key and Order the key order, so a property can be renamed but changing
        /// Name breaks the other end.
        /// </summary>
        [DataMember(Name = "type", Order = 0)] public string Type { get; set; }
        [DataMember(Name = "id", Order = 1)] public string Id { get; set; }
        [DataMember(Name = "cmd", Order = 2)] public string Command { get; set; }
        [DataMember(Name = "slot", Order = 3)] public string Slot { get; set; }
        [DataMember(Name = "profile", Order = 4)] public TunnelProfile Profile { get; set; }
        /// <summary>
        /// A message without "ok" deserializes with Ok false.
        /// </summary>
        [DataMember(Name = "ok", Order = 5)] public bool Ok { get; set; }
        [DataMember(Name = "error", Order = 6)] public string Error { get; set; }
        [DataMember(Name = "state", Order = 7)] public string State { get; set; }
        [DataMember(Name = "line", Order = 8)] public string Line { get; set; }
        [DataMember(Name = "ip", Order = 9)] public string Ip { get; set; }
        [DataMember(Name = "version", Order = 10)] public int Version { get; set; }

        /// <summary>Testo libero associato al messaggio.</summary>
        [DataMember(Name = "text", Order = 11)] public string Text { get; set; }

        public IpcMessage()
        {
        }

        /// <summary>
        /// No Id is set here; the caller assigns one so the response can be matched to it.
        /// </summary>
        public static IpcMessage Request(string command)
        {
            return new IpcMessage { Type = Ipc.REQUEST, Command = command, Version = Ipc.PROTOCOL_VERSION };
        }

        public static IpcMessage Success(string id)
        {
            return new IpcMessage { Type = Ipc.RESPONSE, Id = id, Ok = true, Version = Ipc.PROTOCOL_VERSION };
        }

        public static IpcMessage Fail(string id, string error)
        {
            return new IpcMessage { Type = Ipc.RESPONSE, Id = id, Ok = false, Error = error, Version = Ipc.PROTOCOL_VERSION };
        }

        /// <summary>
        /// Events carry no Version, so it stays 0.
        /// </summary>
        public static IpcMessage Log(string slot, string line)
        {
            return new IpcMessage { Type = Ipc.EVENT, Command = Ipc.EVENT_LOG, Slot = slot, Line = line };
        }

        public static IpcMessage StateEvent(string slot, TunnelState state, string ip = null)
        {
            // State goes out as the TunnelState member name, e.g. "ConnectRetry".
            return new IpcMessage { Type = Ipc.EVENT, Command = Ipc.EVENT_STATE, Slot = slot, State = state.ToString(), Ip = ip };
        }

        /// <summary>Flag booleano di una risposta.</summary>
        [DataMember(Name = "flag", Order = 12)] public bool Flag { get; set; }
    }
}
