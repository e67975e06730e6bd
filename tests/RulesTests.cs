/*
 * Unit tests that run without a live service. They cover config sanitizing, classification of log
 * lines, line framing on the IPC stream, the overflow policy of the outbound queue, and rotation
 * of the service log. ChunkStream splits the IPC input at chosen read boundaries so that framing
 * can be tested apart from the pipe.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using it.dratefen.logger;
using it.dratefen.vpnbox.ipc;
using it.dratefen.vpnbox.service;
using Xunit;

namespace it.dratefen.vpnbox.tests
{
    public class RulesTests
    {
        [Fact]
        public void SanitizerDropsWhatTheBrokerSetsAndKeepsTheRest()
        {
            // The input mixes CRLF and LF endings, and some directive names carry leading dashes
            // or quotes. It also has a comment and a <ca> block whose text starts with "log".
            string conf = "client\r\nup /tmp/run.sh\n--log-append x.log\nmanagement-hold\ndev-node Ethernet\n"
                          + "\"up\" /tmp/run.sh\n'--plugin' x.dll\nengine dynamic\npkcs11-providers x.dll\n"
                          + "# log nei commenti\nremote vpn.example.test 1194\n<ca>\nlog dentro il blocco\n</ca>\n";
            string result = OvpnConfigSanitizer.Sanitize(conf, "test.ovpn");
            // Every quoted or dashed form is dropped, so names are matched after the quotes and
            // dashes are stripped. Comments and lines inside the inline block are kept, endings
            // become LF, and one extra newline is added at the end.
            Assert.Equal("client\n# log nei commenti\nremote vpn.example.test 1194\n<ca>\nlog dentro il blocco\n</ca>\n\n", result);
        }

        [Fact]
        public void LogParserTellsTheLineKinds()
        {
            string ip;
            Assert.True(OpenVpnLogParser.TryGetVpnIp("Notified TAP-Windows driver to set a DHCP IP/netmask of 10.8.0.6/255.255.255.0 on interface X", out ip));
            Assert.Equal("10.8.0.6", ip);
            Assert.True(OpenVpnLogParser.TryGetVpnIp("ifconfig 10.9.0.2 255.255.255.0", out ip));
            Assert.Equal("10.9.0.2", ip);
            // This line holds an address, but it is the remote peer and not the tunnel IP, so it
            // must not match.
            Assert.False(OpenVpnLogParser.TryGetVpnIp("UDP link remote: [AF_INET]192.0.2.1:1194", out ip));

            Assert.True(OpenVpnLogParser.IsConnected("Sun Dec 13 Initialization Sequence Completed"));
            Assert.True(OpenVpnLogParser.IsRestart("SIGUSR1[soft,ping-restart] received, process restarting"));
            Assert.True(OpenVpnLogParser.IsConnectRetry("TCP/UDP: connect to [AF_INET]192.0.2.1:443 failed"));
            // A connect line counts as a retry only when it reports "failed".
            Assert.False(OpenVpnLogParser.IsConnectRetry("TCP/UDP: connect to [AF_INET]192.0.2.1:443"));
            Assert.True(OpenVpnLogParser.IsAuthFailed("AUTH: Received control message: AUTH_FAILED"));
        }

        /// <summary>Restituisce un blocco per ogni Read.</summary>
        private class ChunkStream : MemoryStream
        {
            private readonly byte[][] chunks;
            private int next;

            public ChunkStream(params string[] chunks)
            {
                this.chunks = chunks.Select(c => Encoding.UTF8.GetBytes(c)).ToArray();
            }

            /// <summary>
            /// Copies the whole next chunk and ignores count, so each chunk must fit in the
            /// caller's buffer.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (next == chunks.Length)
                {
                    // Returning 0 after the last chunk marks end of stream, which makes
                    // channel.Read return null.
                    return 0;
                }
                byte[] chunk = chunks[next++];
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                return chunk.Length;
            }
        }

        [Fact]
        public void ChannelSplitsLinesWhateverTheReads()
        {
            // The third message is cut after "GET_", so the channel has to hold the partial line
            // until the next read finishes it.
            IpcChannel channel = new IpcChannel(new ChunkStream(
                "{\"cmd\":\"HELLO\",\"id\":\"1\"}\n{\"cmd\":\"ATTACH\",\"id\":\"2\"}\n{\"cmd\":\"GET_",
                "LOG\",\"id\":\"3\"}\n"));
            Assert.Equal("HELLO", channel.Read().Command);
            Assert.Equal("ATTACH", channel.Read().Command);
            Assert.Equal("GET_LOG", channel.Read().Command);
            Assert.Null(channel.Read());
        }

        [Fact]
        public void FullOutboundQueueDropsOnlyLogEvents()
        {
            MemoryStream pipe = new MemoryStream();
            OutboundQueue queue = new OutboundQueue(new IpcChannel(pipe));
            // There are 2001 log events, and the queue keeps 2000 of them; "riga 2000" is the one
            // dropped. The state event and the reply queued after it must still arrive.
            for (int index = 0; index < 2001; index++)
            {
                queue.Enqueue(IpcMessage.Log("User", "riga " + index));
            }
            queue.Enqueue(IpcMessage.StateEvent("User", TunnelState.Connected));
            queue.Enqueue(IpcMessage.Success("7"));
            // Everything is queued before Start, and the pipe is read only after Stop returns.
            queue.Start();
            queue.Stop(20000);

            string[] lines = Encoding.UTF8.GetString(pipe.ToArray()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The expected count is 2000 kept log lines, plus the state event, plus the reply.
            Assert.Equal(2002, lines.Length);
            Assert.DoesNotContain(lines, line => line.Contains("riga 2000"));
            Assert.Contains("Connected", lines[2000]);
            Assert.Contains("\"id\":\"7\"", lines[2001]);
        }

        [Fact]
        public void ServiceLogRotatesAFullFile()
        {
            Broker.NewProgramData();
            ConfigStore.EnsureLayout();
            // The 4194304-byte file (4 MiB) fills the log, so the next flush must rotate it.
            File.WriteAllText(ServiceLog.File(), new string('x', 4194304));
            Logger.Add(LogLevel.INFORMATION, "dopo la rotazione");
            ServiceLog.Flush();

            // The full file moves to ".1" unchanged, and the new entry goes into a fresh, smaller
            // file.
            Assert.Equal(4194304, new FileInfo(ServiceLog.File() + ".1").Length);
            Assert.Contains("[INFO] dopo la rotazione", File.ReadAllText(ServiceLog.File()));
            Assert.True(new FileInfo(ServiceLog.File()).Length < 4194304);
        }
    }
}
