namespace it.dratefen.vpnbox.service
{
    using System.Collections.Generic;
    using System.Threading;
    using it.dratefen.logger;
    using it.dratefen.vpnbox.ipc;

    //  Separa il lavoro del tunnel dalla velocita' del client.
    //  Ogni scrittura sul pipe e' bloccante perche' chi scrive tiene il lock del
    //  collegamento: finche' il client non legge, nessuno puo' scrivere EVT.
    //  La coda ha una capacita' massima, non il client a bloccare il service.
    //  ERR e ACK sono la risposta di un comando ancora in corso e non si scartano.
    public class OutboundQueue
    {
        //  Dimensione massima della coda: oltre, si scartano solo le righe di log.
        private const int MAX_PENDING = 2000;

        private readonly IpcChannel channel;
        private readonly Queue<IpcMessage> queue = new Queue<IpcMessage>();
        private readonly object sync = new object();
        private Thread writer;
        private bool stopping;
        private bool faulted;
        private int dropped;

        public OutboundQueue(IpcChannel channel)
        {
            this.channel = channel;
        }

        //  True se la scrittura sul pipe e' fallita e la coda non ha piu' sbocco:
        //  il chiamante deve interrompere il ciclo di ricezione.
        public bool Faulted
        {
            get
            {
                lock (this.sync)
                {
                    return this.faulted;
                }
            }
        }

        public void Start()
        {
            lock (this.sync)
            {
                if (this.writer != null)
                {
                    return;
                }

                this.writer = new Thread(this.Loop);
                this.writer.IsBackground = true;
                this.writer.Name = "IpcOutbound";
                this.writer.Start();
            }
        }

        public void Enqueue(IpcMessage message)
        {
            if (message == null)
            {
                return;
            }

            lock (this.sync)
            {
                if (this.stopping || this.faulted)
                {
                    return;
                }

                if (this.queue.Count >= MAX_PENDING && message.Type == Ipc.EVENT && message.Command == Ipc.EVENT_LOG)
                {
                    this.dropped++;
                    return;
                }

                this.queue.Enqueue(message);
                Monitor.Pulse(this.sync);
            }
        }

        //  Attende per qualche istante che il writer smaltisca la coda, poi chiude.
        //  flushMs e' quanto si aspetta: il chiamante puo' accorciarlo quando sa di
        //  voler chiudere il processo e preferisce non ritardare.
        public void Stop(int flushMs = 1000)
        {
            Thread writerThread;

            lock (this.sync)
            {
                writerThread = this.writer;
                if (writerThread == null)
                {
                    this.stopping = true;
                    return;
                }
            }

            for (int waited = 0; waited < flushMs; waited += 50)
            {
                lock (this.sync)
                {
                    if (this.queue.Count == 0 || this.faulted)
                    {
                        break;
                    }
                }
                Thread.Sleep(50);
            }

            lock (this.sync)
            {
                this.stopping = true;
                this.writer = null;
                Monitor.PulseAll(this.sync);
            }

            writerThread.Join(flushMs);
            if (this.dropped > 0)
            {
                Logger.Add(LogLevel.WARNING, "BROKER: " + this.dropped + " righe di log scartate, client lento", null);
            }
        }

        private void Loop()
        {
            while (true)
            {
                IpcMessage message;
                lock (this.sync)
                {
                    while (this.queue.Count == 0 && !this.stopping)
                    {
                        Monitor.Wait(this.sync);
                    }

                    if (this.queue.Count == 0)
                    {
                        break;
                    }

                    message = this.queue.Dequeue();
                }

                try
                {
                    this.channel.Write(message);
                }
                catch (System.Exception exception)
                {
                    //  Il client e' sparito: smetto, la lettura fallira' e chiudera'.
                    //  Senza segnalarlo, chi scrive va avanti a riempire una coda
                    //  che nessuno svuota mai.
                    lock (this.sync)
                    {
                        this.faulted = true;
                        this.queue.Clear();
                    }
                    Logger.Add(LogLevel.WARNING, "BROKER: scrittura sul pipe fallita [" + exception.Message + "]", exception);
                    break;
                }
            }
        }
    }
}
