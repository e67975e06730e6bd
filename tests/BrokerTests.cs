using System.IO;
using it.dratefen.vpnbox.ipc;
using it.dratefen.vpnbox.service;
using Xunit;

namespace it.dratefen.vpnbox.tests
{
    public class BrokerTests
    {
        /// <summary>
        /// The up line must be dropped by the broker, and the ifconfig address is the one expected
        /// as the tunnel IP.
        /// </summary>
        private const string CONF = "client\nup /tmp/run.sh\nifconfig 10.8.0.6 255.255.255.0\n";

        /// <summary>
        /// Host and Port must show up in the remote link log line, and Ca must show up as an inline
        /// block in the written file.
        /// </summary>
        private static TunnelProfile Office()
        {
            TunnelProfile profile = Broker.Profile(CONF);
            profile.Host = "vpn.example.test";
            profile.Port = "1194";
            profile.Ca = "CA";
            return profile;
        }

        [Fact]
        public void HelloAnswersWithTheServiceName()
        {
            using (new Broker())
            using (Client client = new Client())
            {
                IpcMessage hello = client.Send(Ipc.HELLO);
                Assert.True(hello.Ok);
                Assert.Equal("GarneNia", hello.Text);
            }
        }

        [Fact]
        public void AttachIsHeldByOneOwnerUntilDetach()
        {
            using (new Broker())
            using (Client alice = new Client())
            using (Client bob = new Client())
            {
                Assert.True(alice.Send(Ipc.ATTACH, owner: "alice").Ok);
                IpcMessage busy = bob.Send(Ipc.ATTACH, owner: "bob");
                Assert.Equal(Ipc.ERROR_BUSY, busy.Error);
                Assert.Equal("alice", busy.Text);

                Assert.True(alice.Send(Ipc.DETACH, owner: "alice").Ok);
                Assert.True(bob.Send(Ipc.ATTACH, owner: "bob").Ok);

                //  Chi cade senza DETACH lascia il lease.
                bob.Dispose();
                // Retried, because the lease is released only once the broker notices the dropped
                // connection.
                Assert.True(Broker.Until(() => alice.Send(Ipc.ATTACH, owner: "alice").Ok));
            }
        }

        [Fact]
        public void TunnelConnectsReportsRestartsAndStops()
        {
            using (new Broker())
            using (Client alice = new Client())
            using (Client bob = new Client())
            {
                Assert.True(alice.Send(Ipc.START_TUNNEL, "User", Office()).Ok);
                Assert.NotNull(alice.WaitState(TunnelState.Starting));
                Assert.Equal("10.8.0.6", alice.WaitState(TunnelState.Connected)?.Ip);
                Assert.Contains(alice.Events(), e => e.Command == Ipc.EVENT_LOG && e.Line.Contains("UDP link remote: [AF_INET]vpn.example.test:1194"));
                // The file is read while connected and holds the sanitized conf.
                string written = File.ReadAllText(ConfigStore.OvpnFile(TunnelSlot.User));
                Assert.DoesNotContain("up /tmp/run.sh", written);
                Assert.Contains("<ca>\nCA\n</ca>\n", written);

                IpcMessage status = bob.Send(Ipc.GET_STATUS, "User");
                Assert.Equal("Connected", status.State);
                Assert.Equal("10.8.0.6", status.Ip);
                // Flag is true while the tunnel runs, and Text names the owner who started it.
                Assert.True(status.Flag);
                Assert.Equal("alice", status.Text);

                IpcMessage busy = bob.Send(Ipc.START_TUNNEL, "User", Office(), "bob");
                Assert.Equal(Ipc.ERROR_BUSY, busy.Error);
                Assert.Equal("alice", busy.Text);

                // Clearing first makes WaitState see the Connected after the restart, not the
                // first one.
                alice.ClearEvents();
                Assert.True(alice.Send(Ipc.RESTART_TUNNEL, "User").Ok);
                Assert.NotNull(alice.WaitState(TunnelState.Connected));

                alice.ClearEvents();
                Assert.True(alice.Send(Ipc.STOP_TUNNEL, "User").Ok);
                Assert.NotNull(alice.WaitState(TunnelState.Disconnected));
                // Stopping deletes the stored profile for the slot.
                Assert.False(ConfigStore.HasProfile(TunnelSlot.User));

                // The log survives the stop and can be read by a client other than the owner.
                string log = bob.Send(Ipc.GET_LOG, "User").Text;
                Assert.Contains("Initialization Sequence Completed", log);
                Assert.Contains("openvpn.exe terminato", log);
            }
        }

        [Fact]
        public void VolatileTunnelStopsWhenItsClientGoesAway()
        {
            using (new Broker())
            using (Client watcher = new Client())
            {
                using (Client client = new Client())
                {
                    // The tunnel started here is expected to stop once this client disconnects.
                    client.Send(Ipc.START_TUNNEL, "Service", Office());
                    Assert.NotNull(client.WaitState(TunnelState.Connected));
                }
                //  Il profilo si cancella dopo la fine del processo.
                Assert.True(Broker.Until(() => !ConfigStore.HasProfile(TunnelSlot.Service)));
                Assert.False(watcher.Send(Ipc.GET_STATUS, "Service").Flag);

                //  Chi ha avviato e fermato lo slot, andandosene, non chiude il tunnel avviato da un altro.
                using (Client client = new Client())
                {
                    client.Send(Ipc.START_TUNNEL, "Service", Office());
                    client.Send(Ipc.STOP_TUNNEL, "Service");
                    // The slot is restarted by another owner before client leaves; client's
                    // departure must not stop it.
                    Assert.True(watcher.Send(Ipc.START_TUNNEL, "Service", Office(), "bob").Ok);
                }
                // The expected result is false: the flag must stay true for the whole 5 s.
                Assert.False(Broker.Until(() => !watcher.Send(Ipc.GET_STATUS, "Service").Flag, 5000));
            }
        }

        [Fact]
        public void PersistentTunnelIsStoredDrivenAndStartsWithTheBroker()
        {
            // The legacy flag starts out true; installing the persistent tunnel clears it.
            using (Broker broker = new Broker(new BrokerConfig { LegacyPersistentTunnel = true }))
            {
                using (Client client = new Client())
                {
                    Assert.False(client.Send(Ipc.IS_PERSISTENT_CONFIGURED).Flag);
                    Assert.True(client.Send(Ipc.INSTALL_PERSISTENT, profile: Office()).Ok);
                    Assert.True(client.Send(Ipc.IS_PERSISTENT_CONFIGURED).Flag);
                    Assert.False(BrokerConfig.Load().LegacyPersistentTunnel);
                    Assert.True(Broker.Until(() => client.Send(Ipc.GET_PERSISTENT_STATE).State == "Connected"));

                    Assert.True(client.Send(Ipc.STOP_PERSISTENT).Ok);
                    // Stopped means not running, but the tunnel stays configured.
                    Assert.False(client.Send(Ipc.GET_PERSISTENT_STATE).Flag);
                    Assert.True(client.Send(Ipc.IS_PERSISTENT_CONFIGURED).Flag);

                    Assert.True(client.Send(Ipc.START_PERSISTENT).Ok);
                    Assert.True(Broker.Until(() => client.Send(Ipc.GET_PERSISTENT_STATE).State == "Connected"));
                    Assert.True(client.Send(Ipc.RESTART_PERSISTENT).Ok);
                    Assert.True(Broker.Until(() => client.Send(Ipc.GET_PERSISTENT_STATE).State == "Connected"));
                }

                // Dispose and Start on the same instance keep the same ProgramData, so the stored
                // tunnel has to come back up on its own. The using still disposes the restarted
                // server.
                broker.Dispose();
                broker.Start();
                using (Client client = new Client())
                {
                    Assert.True(Broker.Until(() => client.Send(Ipc.GET_PERSISTENT_STATE).State == "Connected"));
                    Assert.True(client.Send(Ipc.UNINSTALL_PERSISTENT).Ok);
                    Assert.False(client.Send(Ipc.IS_PERSISTENT_CONFIGURED).Flag);
                }
            }
        }

        [Fact]
        public void EnforcedAuthorizationDeniesAnUnverifiableCaller()
        {
            using (new Broker(new BrokerConfig { EnforceAuthorization = true }))
            using (Client client = new Client())
            {
                // This test client cannot be verified, so even HELLO is refused.
                Assert.Equal(Ipc.ERROR_DENIED, client.Send(Ipc.HELLO).Error);
            }
        }

        [Fact]
        public void UnknownCommandFailsAndAnotherVersionEndsTheConnection()
        {
            using (new Broker())
            using (Client client = new Client())
            {
                // The error text has to name the unknown command.
                IpcMessage unknown = client.Send("SHUTDOWN");
                Assert.False(unknown.Ok);
                Assert.Contains("SHUTDOWN", unknown.Error);

                // This is the last Send on this client.
                Assert.Equal(Ipc.ERROR_PROTOCOL, client.Send(Ipc.HELLO, version: 2).Error);
            }
        }

        [Fact]
        public void OpenVpnExitingWithAnErrorFailsTheTunnel()
        {
            using (new Broker())
            using (Client client = new Client())
            {
                // A profile with only "client" makes OpenVPN exit with an error, and the tunnel
                // must end Failed with an "exit 1" log line.
                client.Send(Ipc.START_TUNNEL, "User", Broker.Profile("client\n"));
                Assert.NotNull(client.WaitState(TunnelState.Failed));
                Assert.Contains(client.Events(), e => e.Command == Ipc.EVENT_LOG && e.Line.Contains("exit 1"));
            }
        }
    }
}
