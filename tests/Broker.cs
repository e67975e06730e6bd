using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using it.dratefen.vpnbox.ipc;
using it.dratefen.vpnbox.service;
using Xunit;

// Un solo broker per volta: il nome della pipe e' fisso.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace it.dratefen.vpnbox.tests
{
    /// <summary>PipeServer avviato come fa --console, su una ProgramData nuova
    /// (stand-in di OpenVPN da ProgramFiles, impostata da stubs/run).</summary>
    public sealed class Broker : IDisposable
    {
        private PipeServer server;

        public Broker(BrokerConfig config = null)
        {
            // The new ProgramData has to be set before EnsureLayout and Save, so the layout and
            // config land in a fresh folder and not in the previous test's.
            NewProgramData();
            ConfigStore.EnsureLayout();
            if (config != null)
            {
                BrokerConfig.Save(config);
            }
            // The server starts last, after any config has been saved for it to find.
            Start();
        }

        public void Start()
        {
            server = new PipeServer();
            server.Start();
        }

        public void Dispose()
        {
            // Stop and then wait for the pipe to go quiet, so the next Broker in this process does
            // not meet a listener that is still alive.
            server.Stop();
            // The result is ignored, so Dispose returns after at most 20 s even if the pipe still
            // answers.
            Closed();
        }

        /// <summary>Vero quando nessuno ascolta piu' sul pipe. Fuori da Windows il socket
        /// di un broker fermato resta finche' le sue connessioni non sono chiuse, e
        /// prenderebbe quelle del broker seguente.</summary>
        public static bool Closed()
        {
            return Until(() =>
            {
                try
                {
                    using (NamedPipeClientStream probe = new NamedPipeClientStream(".", Ipc.PIPE_NAME, PipeDirection.InOut))
                    {
                        // Only a timeout counts as closed; any other exception leaves Until and
                        // reaches the caller.
                        probe.Connect(100);
                    }
                    return false;
                }
                catch (TimeoutException)
                {
                    return true;
                }
            });
        }

        /// <summary>Una cartella nuova come ProgramData, anche per i processi figli.</summary>
        public static string NewProgramData()
        {
            string data = Path.Combine(Path.GetTempPath(), "garnenia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // This changes the variable for the whole process, and child processes started later
            // inherit it. Tests run one at a time, so no test changes it under another.
            Environment.SetEnvironmentVariable("ProgramData", data);
            return data;
        }

        public static TunnelProfile Profile(string conf)
        {
            // Every profile built here has the same Id.
            return new TunnelProfile { Id = "test.ovpn", Conf = conf };
        }

        /// <summary>Vero entro ms (20 s).</summary>
        public static bool Until(Func<bool> condition, int ms = 20000)
        {
            // Only the sleeps are counted, not the time spent in condition, so the real wait can
            // exceed ms. With 20000 there are at most 200 checks, 100 ms apart.
            for (int waited = 0; waited < ms; waited += 100)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }

    /// <summary>Client della pipe: risposte in ordine, eventi raccolti.</summary>
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// With no server listening, Connect(5000) throws TimeoutException, and ProgramTests
        /// retries on exactly that.
        /// </summary>
        private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", Ipc.PIPE_NAME, PipeDirection.InOut);
        private readonly IpcChannel channel;
        private readonly BlockingCollection<IpcMessage> responses = new BlockingCollection<IpcMessage>();
        private readonly List<IpcMessage> events = new List<IpcMessage>();
        private int id;

        public Client()
        {
            pipe.Connect(5000);
            channel = new IpcChannel(pipe);
            // Responses go to a FIFO queue and events go to a locked list. Any exception ends the
            // loop silently, after which Send fails its 20 s assertion.
            Thread reader = new Thread(() =>
            {
                try
                {
                    IpcMessage message;
                    while ((message = channel.Read()) != null)
                    {
                        if (message.Type == Ipc.RESPONSE)
                        {
                            responses.Add(message);
                        }
                        else
                        {
                            lock (events)
                            {
                                events.Add(message);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            // A background thread blocked in Read does not keep the test process alive.
            reader.IsBackground = true;
            reader.Start();
        }

        public IpcMessage Send(string command, string slot = null, TunnelProfile profile = null, string owner = "alice", int version = Ipc.PROTOCOL_VERSION)
        {
            IpcMessage request = IpcMessage.Request(command);
            // Ids count up from 1 for each client. The Id check below holds only if responses
            // arrive in request order.
            request.Id = (++id).ToString();
            request.Slot = slot;
            request.Profile = profile;
            // Every request carries the owner name in Text.
            request.Text = owner;
            request.Version = version;
            channel.Write(request);
            IpcMessage response;
            Assert.True(responses.TryTake(out response, 20000), "nessuna risposta a " + command);
            Assert.Equal(request.Id, response.Id);
            return response;
        }

        public List<IpcMessage> Events()
        {
            lock (events)
            {
                // The copy is taken under the lock so callers can enumerate it while the reader
                // keeps adding.
                return events.ToList();
            }
        }

        public void ClearEvents()
        {
            lock (events)
            {
                events.Clear();
            }
        }

        /// <summary>L'evento STATE atteso, o null dopo 20 s.</summary>
        public IpcMessage WaitState(TunnelState state)
        {
            IpcMessage found = null;
            // This searches every collected event, including earlier ones, so call ClearEvents
            // first to wait for a new state.
            Broker.Until(() => (found = Events().FirstOrDefault(e => e.Command == Ipc.EVENT_STATE && e.State == state.ToString())) != null);
            return found;
        }

        public void Dispose()
        {
            // Only the pipe is closed; the reader loop ends when its read fails or returns null.
            pipe.Dispose();
        }
    }
}
