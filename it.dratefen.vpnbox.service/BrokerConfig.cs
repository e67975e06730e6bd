namespace it.dratefen.vpnbox.service
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    //  Impostazioni del broker: broker.json nella radice di ConfigStore.
    //  Senza file valgono i valori predefiniti.
    [DataContract]
    public class BrokerConfig
    {
        private static readonly DataContractJsonSerializer SERIALIZER =
            new DataContractJsonSerializer(typeof(BrokerConfig));

        //  Gruppo a cui appartiene ogni utente interattivo.
        [DataMember(Name = "authorizedGroup")] public string AuthorizedGroup { get; set; } = @"NT AUTHORITY\INTERACTIVE";

        //  Spento finche' non lo si attiva dopo aver letto gli avvisi di PipeAuthorization.
        [DataMember(Name = "enforceAuthorization")] public bool EnforceAuthorization { get; set; }

        //  Vuoto: qualsiasi editore.
        [DataMember(Name = "signerOrganization")] public string SignerOrganization { get; set; } = "";

        //  Controllo di revoca sull'intera catena dei certificati del chiamante.
        [DataMember(Name = "checkRevocation")] public bool CheckRevocation { get; set; } = true;

        [DataMember(Name = "legacyPersistentTunnel")] public bool LegacyPersistentTunnel { get; set; }

        public Authenticode.Revocation Revocation()
        {
            return this.CheckRevocation ? Authenticode.Revocation.WholeChain : Authenticode.Revocation.None;
        }

        private static string File()
        {
            return Path.Combine(ConfigStore.Root(), "broker.json");
        }

        public static BrokerConfig Load()
        {
            if (!System.IO.File.Exists(File()))
            {
                return new BrokerConfig();
            }
            using (FileStream stream = System.IO.File.OpenRead(File()))
            {
                return (BrokerConfig)SERIALIZER.ReadObject(stream);
            }
        }

        public static void Save(BrokerConfig config)
        {
            using (FileStream stream = System.IO.File.Create(File()))
            {
                SERIALIZER.WriteObject(stream, config);
            }
        }
    }
}
