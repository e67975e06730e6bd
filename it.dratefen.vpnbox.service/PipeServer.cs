/*
 * Runs the broker's command channel. One acceptor thread waits on a named pipe and hands each
 * connection to its own worker thread. The worker authorizes the client on its first request and
 * then answers requests through an OutboundQueue. Start creates one TunnelSupervisor per
 * TunnelSlot, shared by all connections, and the sync lock guards the lease fields and the
 * starters map. A connection can subscribe to one slot's events, and when it ends, a volatile
 * tunnel it started is stopped. Start must run before any connection is served, since it loads the
 * config used for authorization.
 */
namespace it.dratefen.vpnbox.service
{
    using System;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Threading;
    using it.dratefen.logger;
    using it.dratefen.vpnbox.ipc;

    //  Canale di comando verso il service: un pipe per connessione.
    //  Nessun HTTP.
    //  Riporta stato, ip assegnato e log di un profilo.
    public class PipeServer
    {
        /// <summary>
        /// Passed to NamedPipeServerStream as the instance limit. Once that many instances are
        /// open, creating another one throws, and Accept's catch handles it by waiting 500 ms and
        /// retrying.
        /// </summary>
        private const int MAX_INSTANCES = 32;

        //  Gli errori del pipe (DACL, accept) si ripetono a ogni tentativo fallito:
        //  se ne registra al piu' uno ogni ACCEPT_ERROR_LOG_MS.
        private const int ACCEPT_ERROR_LOG_MS = 30000;

        /// <summary>
        /// Filled in Start with one supervisor per slot; the other methods only read it.
        /// </summary>
        private readonly Dictionary<TunnelSlot, TunnelSupervisor> tunnels = new Dictionary<TunnelSlot, TunnelSupervisor>();
        private readonly object sync = new object();

        private BrokerConfig config;
        /// <summary>
        /// Volatile because Stop clears it from another thread while Accept loops on it.
        /// </summary>
        private volatile bool running;
        private Thread acceptor;
        /// <summary>
        /// Touched only by the acceptor thread, so it is read and written without the lock.
        /// </summary>
        private DateTime lastAcceptError = DateTime.MinValue;

        //  Chi guida attualmente il tunnel: ATTACH lo prende, DETACH (o la caduta della
        //  connessione che l'ha preso) lo rilascia.
        //  Il controllo non e' sicurezza: c'e' l'ACL sul pipe.
        private string leaseOwner = null;
        /// <summary>
        /// The forward delegate of the connection holding the lease. Serve's cleanup compares it by
        /// reference to release the lease when that connection ends.
        /// </summary>
        private Action<IpcMessage> leaseConnection = null;

        //  Per slot, la connessione che ha avviato il tunnel in corso.
        private readonly Dictionary<TunnelSlot, Action<IpcMessage>> starters = new Dictionary<TunnelSlot, Action<IpcMessage>>();

        /// <summary>
        /// Order matters here. The config and the supervisors must exist before the acceptor can
        /// call Serve, and running must be true before the thread starts, or Accept would exit at
        /// once.
        /// </summary>
        public void Start()
        {
            this.config = BrokerConfig.Load();

            foreach (TunnelSlot slot in Enum.GetValues(typeof(TunnelSlot)))
            {
                this.tunnels[slot] = new TunnelSupervisor(slot);
            }
            this.running = true;

            this.acceptor = new Thread(this.Accept);
            this.acceptor.IsBackground = true;
            this.acceptor.Start();

            //  Il tunnel persistente, se configurato, parte con il sistema
            if (ConfigStore.HasProfile(TunnelSlot.Persistent))
            {
                try
                {
                    Logger.Add(LogLevel.INFORMATION, "BROKER: avvio del tunnel persistente", null);
                    this.tunnels[TunnelSlot.Persistent].Start(null);
                }
                catch (Exception exception)
                {
                    // A failing persistent tunnel is only logged, so the acceptor already started
                    // still lets clients connect.
                    Logger.Add(LogLevel.ERROR, "BROKER: tunnel persistente non avviato [" + exception.Message + "]", exception);
                }
            }
        }

        /// <summary>
        /// Clears running first so that Accept sees it after the dummy connection below. It then
        /// stops every running tunnel and finally unblocks the acceptor.
        /// </summary>
        public void Stop()
        {
            this.running = false;

            foreach (KeyValuePair<TunnelSlot, TunnelSupervisor> tunnel in this.tunnels)
            {
                try
                {
                    if (tunnel.Value.Running)
                    {
                        //  Il persistente si ferma conservando la configurazione,
                        //  perche' riparta con il service.
                        tunnel.Value.Stop(tunnel.Key != TunnelSlot.Persistent);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Add(LogLevel.ERROR, "BROKER: stop " + tunnel.Key + " [" + exception.Message + "]", exception);
                }
            }

            //  Il pipe e' fermo in un accept(): una connessione di servizio lo sblocca
            try
            {
                // Connecting as a client completes the pending WaitForConnection. Accept then sees
                // running as false, disposes that pipe and leaves. Errors are ignored because the
                // acceptor may already have exited.
                using (NamedPipeClientStream dummy = new NamedPipeClientStream(".", Ipc.PIPE_NAME, PipeDirection.InOut))
                {
                    dummy.Connect(500);
                }
            }
            catch
            {
            }
        }

        private void Accept()
        {
            while (this.running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // A fresh server instance on each pass: each instance serves one client and is
                    // handed over to a worker.
                    pipe = new NamedPipeServerStream(
                        Ipc.PIPE_NAME,
                        PipeDirection.InOut,
                        MAX_INSTANCES,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        65536,
                        65536,
                        //  Fuori da Windows (Mono) una PipeSecurity non e' supportata.
                        Environment.OSVersion.Platform == PlatformID.Win32NT ? PipeSecurityFactory.CreateBrokerSecurity() : null);

                    // Blocks until a real client connects or Stop's dummy connection arrives.
                    pipe.WaitForConnection();

                    if (!this.running)
                    {
                        pipe.Dispose();
                        break;
                    }

                    //  Ogni chiamante al proprio thread: un wizard lento non blocca gli altri.
                    NamedPipeServerStream connection = pipe;
                    // Clearing pipe hands ownership to the worker, so the catch below cannot
                    // dispose a stream the worker is using.
                    pipe = null;
                    Thread worker = new Thread(delegate() { this.Serve(connection); });
                    worker.IsBackground = true;
                    worker.Start();
                }
                catch (Exception exception)
                {
                    if (pipe != null)
                    {
                        try { pipe.Dispose(); } catch { }
                    }

                    if (!this.running)
                    {
                        break;
                    }

                    // Throttles logging: with a retry every 500 ms, the 30 s window logs about one
                    // error in sixty.
                    if ((DateTime.Now - this.lastAcceptError).TotalMilliseconds > ACCEPT_ERROR_LOG_MS)
                    {
                        this.lastAcceptError = DateTime.Now;
                        Logger.Add(LogLevel.ERROR, "BROKER: accept [" + exception.Message + "]", exception);
                    }
                    // The pause keeps a repeating failure from spinning the thread.
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Reads requests until the client closes (Read returns null), authorization or the version
        /// check fails, or the writer faults. A rejection is written directly on the channel
        /// because the outbound writer has not been started yet at that point.
        /// </summary>
        private void Serve(NamedPipeServerStream pipe)
        {
            //  Lo slot del client e il suo gestore di eventi, per rimuoverlo a fine connessione.
            TunnelSlot? subscribedSlot = null;
            // Stays null until authorization. Once set, it is both the event sink given to a
            // supervisor and this connection's identity in the lease and starters comparisons.
            Action<IpcMessage> forward = null;

            IpcChannel channel = new IpcChannel(pipe);
            OutboundQueue outbound = new OutboundQueue(channel);
            try
            {
                bool authorized = false;
                while (true)
                {
                    IpcMessage request = channel.Read();
                    if (request == null)
                    {
                        break;
                    }

                    if (!authorized)
                    {
                        string reason;
                        if (!PipeAuthorization.Authorize(pipe, this.config, out reason))
                        {
                            channel.Write(IpcMessage.Fail(request.Id, Ipc.ERROR_DENIED));
                            break;
                        }
                        authorized = true;

                        //  Da qui le risposte e gli eventi escono da un thread solo:
                        //  un comando lento non tiene fermo il log.
                        outbound.Start();

                        forward = delegate(IpcMessage message)
                        {
                            outbound.Enqueue(message);
                        };
                    }

                    // Version 0 is accepted alongside PROTOCOL_VERSION. Any other value gets
                    // ERROR_PROTOCOL and ends the connection; the queued error is still flushed by
                    // outbound.Stop in the finally block.
                    if (request.Version != 0
                        && request.Version != Ipc.PROTOCOL_VERSION)
                    {
                        outbound.Enqueue(IpcMessage.Fail(request.Id, Ipc.ERROR_PROTOCOL));
                        break;
                    }

                    // Handle turns exceptions into failure replies. Its reply is queued behind any
                    // events already queued, so replies and events leave the pipe in one order.
                    outbound.Enqueue(this.Handle(request, forward, ref subscribedSlot));

                    //  Se lo scrittore non riesce piu' a scrivere sul pipe, il client
                    //  non riceverebbe piu' nulla: si chiude la connessione.
                    if (outbound.Faulted)
                    {
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Add(LogLevel.WARNING, "BROKER: connessione chiusa [" + exception.Message + "]", exception);
            }
            finally
            {
                // Unsubscribes first so the supervisor stops queuing events for a connection that
                // is closing.
                if (subscribedSlot.HasValue && forward != null)
                {
                    this.Supervisor(subscribedSlot.Value).Unsubscribe(forward);
                }

                //  Prima del Dispose: perche' lo scrittore scrive anche lui sul pipe.
                outbound.Stop();

                // Releases the lease only when this connection's delegate is the one that took it.
                lock (this.sync)
                {
                    if (this.leaseConnection == forward)
                    {
                        this.leaseOwner = null;
                        this.leaseConnection = null;
                    }
                }

                //  Un tunnel volatile non resta acceso senza il client che l'ha avviato.
                //  Con il persistente non succede perche' lui e' condiviso.
                if (subscribedSlot.HasValue && subscribedSlot.Value != TunnelSlot.Persistent)
                {
                    try
                    {
                        TunnelSupervisor orphan = this.Supervisor(subscribedSlot.Value);
                        Action<IpcMessage> starter;
                        lock (this.sync)
                        {
                            this.starters.TryGetValue(subscribedSlot.Value, out starter);
                        }
                        // If another connection started the slot later, starters holds that
                        // connection's delegate, so this check fails and the tunnel stays up.
                        if (orphan.Running && starter == forward)
                        {
                            Logger.Add(LogLevel.WARNING, "BROKER: connessione persa, chiusura del tunnel " + subscribedSlot.Value, null);
                            orphan.Stop(true);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Add(LogLevel.ERROR, "BROKER: chiusura tunnel " + subscribedSlot.Value + " [" + exception.Message + "]", exception);
                    }
                }

                // The channel is disposed before the pipe, and only after the writer thread has
                // been stopped.
                channel.Dispose();
                try { pipe.Dispose(); } catch { }
            }
        }

        private TunnelSupervisor Supervisor(TunnelSlot slot)
        {
            lock (this.sync)
            {
                return this.tunnels[slot];
            }
        }

        /// <summary>
        /// Parsing ignores case. A null or unknown name throws, and Handle turns that into a
        /// failure reply carrying the exception message.
        /// </summary>
        private static TunnelSlot ParseSlot(string slot)
        {
            return (TunnelSlot)Enum.Parse(typeof(TunnelSlot), slot, true);
        }

        /// <summary>
        /// Maps one request to one reply. Event subscription happens only in START_TUNNEL, and only
        /// for the first slot this connection starts; that slot is recorded through subscribed so
        /// Serve can clean up.
        /// </summary>
        private IpcMessage Handle(IpcMessage request, Action<IpcMessage> forward, ref TunnelSlot? subscribed)
        {
            try
            {
                switch (request.Command)
                {
                    case Ipc.HELLO:
                    {
                        IpcMessage hello = IpcMessage.Success(request.Id);
                        hello.Text = "GarneNia";
                        return hello;
                    }

                    case Ipc.ATTACH:
                        lock (this.sync)
                        {
                            // ATTACH with the same owner text succeeds again. A different owner
                            // while the lease is held gets ERROR_BUSY with the current owner in
                            // Text. The tunnel commands below do not consult the lease.
                            if (this.leaseOwner != null && this.leaseOwner != request.Text)
                            {
                                IpcMessage busy = IpcMessage.Fail(request.Id, Ipc.ERROR_BUSY);
                                busy.Text = this.leaseOwner;
                                return busy;
                            }
                            this.leaseOwner = request.Text;
                            this.leaseConnection = forward;
                        }
                        return IpcMessage.Success(request.Id);

                    case Ipc.DETACH:
                        lock (this.sync)
                        {
                            // The match is by owner text, not by connection.
                            if (this.leaseOwner == request.Text)
                            {
                                this.leaseOwner = null;
                            }
                        }
                        return IpcMessage.Success(request.Id);

                    case Ipc.START_TUNNEL:
                    {
                        TunnelSlot slot = ParseSlot(request.Slot);
                        TunnelSupervisor supervisor = this.Supervisor(slot);
                        // A running slot cannot be taken over; the reply names its current owner.
                        if (supervisor.Running)
                        {
                            IpcMessage busy = IpcMessage.Fail(request.Id, Ipc.ERROR_BUSY);
                            busy.Text = supervisor.Owner;   //  di chi e'
                            return busy;
                        }

                        // A connection subscribes to one slot only. After it starts slot A,
                        // starting slot B neither subscribes it to B nor changes subscribed, so
                        // its cleanup targets A.
                        if (!subscribed.HasValue)
                        {
                            supervisor.Subscribe(forward);
                            subscribed = slot;
                        }
                        supervisor.Owner = request.Text;
                        // Starters is updated only after Start returns. If Start throws, the reply
                        // carries the error and the previous starter stays recorded.
                        supervisor.Start(request.Profile);
                        lock (this.sync)
                        {
                            this.starters[slot] = forward;
                        }
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.STOP_TUNNEL:
                    {
                        // Uses the same Stop(true) that Stop above applies to volatile slots.
                        this.Supervisor(ParseSlot(request.Slot)).Stop(true);
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.RESTART_TUNNEL:
                    {
                        this.Supervisor(ParseSlot(request.Slot)).Restart();
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.GET_STATUS:
                    {
                        TunnelSupervisor supervisor = this.Supervisor(ParseSlot(request.Slot));
                        IpcMessage status = IpcMessage.Success(request.Id);
                        status.State = supervisor.State.ToString();
                        status.Ip = supervisor.Ip;
                        status.Flag = supervisor.Running;
                        status.Text = supervisor.Owner;
                        return status;
                    }

                    //  Il tunnel persistente e' il terzo slot, ma la sua procedura e' un'altra:
                    //  il profilo viene memorizzato PRIMA di essere avviato, cosi' da sopravvivere
                    //  a un riavvio del service.
                    case Ipc.INSTALL_PERSISTENT:
                    {
                        TunnelSupervisor supervisor = this.Supervisor(TunnelSlot.Persistent);
                        if (supervisor.Running)
                        {
                            // Stop(false) is the variant that keeps the persistent configuration,
                            // as in Stop above; a new profile is written right after.
                            supervisor.Stop(false);
                        }
                        ConfigStore.WriteProfile(request.Profile, TunnelSlot.Persistent);
                        supervisor.Start(null);
                        // The legacy flag is cleared after the install and saved only when it was
                        // set, so repeated installs do not rewrite the config.
                        BrokerConfig migrated = BrokerConfig.Load();
                        if (migrated.LegacyPersistentTunnel)
                        {
                            migrated.LegacyPersistentTunnel = false;
                            BrokerConfig.Save(migrated);
                        }
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.UNINSTALL_PERSISTENT:
                    {
                        // Uses Stop(true), unlike STOP_PERSISTENT, which stops with false.
                        this.Supervisor(TunnelSlot.Persistent).Stop(true);
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.IS_PERSISTENT_CONFIGURED:
                    {
                        IpcMessage result = IpcMessage.Success(request.Id);
                        result.Flag = ConfigStore.HasProfile(TunnelSlot.Persistent);
                        return result;
                    }

                    case Ipc.START_PERSISTENT:
                    {
                        this.Supervisor(TunnelSlot.Persistent).Start(null);
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.STOP_PERSISTENT:
                    {
                        this.Supervisor(TunnelSlot.Persistent).Stop(false);
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.RESTART_PERSISTENT:
                    {
                        this.Supervisor(TunnelSlot.Persistent).Restart();
                        return IpcMessage.Success(request.Id);
                    }

                    case Ipc.GET_PERSISTENT_STATE:
                    {
                        TunnelSupervisor supervisor = this.Supervisor(TunnelSlot.Persistent);
                        IpcMessage state = IpcMessage.Success(request.Id);
                        state.State = supervisor.State.ToString();
                        state.Flag = supervisor.Running;
                        return state;
                    }

                    case Ipc.GET_LOG:
                    {
                        IpcMessage log = IpcMessage.Success(request.Id);
                        // An empty or missing slot reads the persistent tunnel's log.
                        log.Text = ConfigStore.ReadLog(String.IsNullOrEmpty(request.Slot) ? TunnelSlot.Persistent : ParseSlot(request.Slot));
                        return log;
                    }

                    default:
                        // Unknown commands get a failure reply, but the connection stays open.
                        return IpcMessage.Fail(request.Id, "comando non supportato: " + request.Command);
                }
            }
            catch (Exception exception)
            {
                Logger.Add(LogLevel.ERROR, "BROKER: " + request.Command + " [" + exception.Message + "]", exception);
                // The exception message goes back to the client as the error text.
                return IpcMessage.Fail(request.Id, exception.Message);
            }
        }
    }
}
