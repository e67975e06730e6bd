namespace it.dratefen.vpnbox.ipc.example
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using it.dratefen.vpnbox.ipc;

    //  Esempio di client del broker: un comando per riga da standard input,
    //  "COMANDO [SLOT] [PROFILO.ovpn]"; ogni messaggio del broker, risposte ed eventi,
    //  esce su standard output come riga JSON. Primo argomento: il nome del titolare.
    static class IpcExample
    {
        static int Main(string[] args)
        {
            string owner = args.Length > 0 ? args[0] : Environment.UserName;
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Ipc.PIPE_NAME, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                IpcChannel channel = new IpcChannel(pipe);
                IpcChannel output = new IpcChannel(Console.OpenStandardOutput());
                string lastId = null;
                ManualResetEvent answered = new ManualResetEvent(false);

                Thread reader = new Thread(delegate()
                {
                    IpcMessage message;
                    while ((message = channel.Read()) != null)
                    {
                        output.Write(message);
                        if (message.Type == Ipc.RESPONSE && message.Id == Volatile.Read(ref lastId))
                        {
                            answered.Set();
                        }
                    }
                    answered.Set();
                });
                reader.IsBackground = true;
                reader.Start();

                int id = 0;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    IpcMessage request = IpcMessage.Request(words[0].ToUpperInvariant());
                    request.Id = (++id).ToString();
                    request.Text = owner;
                    if (words.Length > 1)
                    {
                        request.Slot = words[1];
                    }
                    if (words.Length > 2)
                    {
                        request.Profile = new TunnelProfile { Id = Path.GetFileName(words[2]), Conf = File.ReadAllText(words[2]) };
                    }
                    answered.Reset();
                    Volatile.Write(ref lastId, request.Id);
                    channel.Write(request);
                }

                //  Fine dell'input: si attende la risposta all'ultimo comando.
                if (lastId != null)
                {
                    answered.WaitOne(15000);
                }
            }
            return 0;
        }
    }
}
