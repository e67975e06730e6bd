namespace it.dratefen.vpnbox.service
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using it.dratefen.logger;

    //  Legge in background il file di log scritto da openvpn, dall'inizio, e consegna
    //  ogni riga completa appena compare. A Stop legge quello che resta e termina.
    public class LogTailer
    {
        private const int POLL_MS = 200;

        private readonly string path;
        private readonly Action<string> onLine;
        private volatile bool stopping;
        private Thread reader;

        public LogTailer(string path, Action<string> onLine)
        {
            this.path = path;
            this.onLine = onLine;
        }

        public void Start()
        {
            this.reader = new Thread(this.Loop);
            this.reader.IsBackground = true;
            this.reader.Name = "LogTailer";
            this.reader.Start();
        }

        public void Stop()
        {
            this.stopping = true;
            this.reader.Join();
        }

        private void Loop()
        {
            StreamReader file = null;
            StringBuilder line = new StringBuilder();
            char[] buffer = new char[4096];
            try
            {
                while (true)
                {
                    //  Lo stop si guarda dopo la lettura: le ultime righe non vanno perse.
                    bool last = this.stopping;
                    if (file == null && File.Exists(this.path))
                    {
                        file = new StreamReader(new FileStream(this.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
                    }
                    int read;
                    while (file != null && (read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int index = 0; index < read; index++)
                        {
                            if (buffer[index] != '\n')
                            {
                                line.Append(buffer[index]);
                                continue;
                            }
                            this.onLine(line.ToString().TrimEnd('\r'));
                            line.Clear();
                        }
                    }
                    if (last)
                    {
                        break;
                    }
                    Thread.Sleep(POLL_MS);
                }
            }
            catch (Exception exception)
            {
                //  Un'eccezione non gestita in un thread chiuderebbe il service.
                Logger.Add(LogLevel.WARNING, "LOG TAILER: lettura di " + this.path + " interrotta [" + exception.Message + "]", exception);
            }
            finally
            {
                if (file != null)
                {
                    file.Dispose();
                }
            }
        }
    }
}
