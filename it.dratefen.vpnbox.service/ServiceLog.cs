namespace it.dratefen.vpnbox.service
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using it.dratefen.logger;

    //  Scrive su file il log del service: sotto servizio la console non e' disponibile.
    //
    //  Il logger tiene le righe in memoria; qui vengono scaricate periodicamente
    //  su file, con una rotazione quando il file supera MAX_BYTES.
    public static class ServiceLog
    {
        private const int FLUSH_MS = 10000;
        private const long MAX_BYTES = 4194304;     //  4 MB

        private static readonly object sync = new object();
        private static Timer timer = null;

        public static string File()
        {
            return System.IO.Path.Combine(ConfigStore.LogsDir(), "broker.log");
        }

        //  Da chiamare dopo ConfigStore.EnsureLayout().
        public static void Start()
        {
            lock (sync)
            {
                if (timer != null)
                {
                    return;
                }

                timer = new Timer(delegate(object _) { Flush(); }, null, FLUSH_MS, FLUSH_MS);
            }
        }

        //  A Stop non si aspetta il ciclo: si scarica subito e si mette il punto
        public static void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
            Flush();
        }

        //  Un fallimento non deve mai fermare il broker: il log si perde e basta
        public static void Flush()
        {
            try
            {
                string text;
                lock (sync)
                {
                    text = Logger.ToText();
                    if (String.IsNullOrEmpty(text))
                    {
                        return;
                    }
                    //  Solo il testo letto: una riga aggiunta nel frattempo resta per il prossimo giro.
                    Logger.Clear(text.Length);

                    //  Sotto lo stesso lock: un giro del timer ancora in corso a Stop
                    //  non ruota ne' scrive il file insieme a questo.
                    System.IO.Directory.CreateDirectory(ConfigStore.LogsDir());
                    Rotate();
                    System.IO.File.AppendAllText(File(), text, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static void Rotate()
        {
            try
            {
                FileInfo info = new FileInfo(File());
                if (!info.Exists || info.Length < MAX_BYTES)
                {
                    return;
                }

                string old = File() + ".1";
                if (System.IO.File.Exists(old))
                {
                    System.IO.File.Delete(old);
                }
                System.IO.File.Move(File(), old);
            }
            catch
            {
            }
        }
    }
}
