/*
 * Frames IpcMessage objects over a byte stream as JSON lines terminated by LF. Write serializes
 * into a private buffer, then writes the payload, the LF and a flush under writeLock, so
 * concurrent writers never interleave bytes. Read appends stream chunks to pending until TakeLine
 * finds a complete line. TakeLine deserializes that line and keeps the remainder for the next
 * call.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;

namespace it.dratefen.vpnbox.ipc
{
    /// <summary>
    /// Canale IPC su <see cref="Stream"/> (pipe nominata): una riga JSON per messaggio,
    /// terminata da LF. La scrittura e' serializzata con un lock.
    /// </summary>
    public class IpcChannel : IDisposable
    {
        private static readonly DataContractJsonSerializer SERIALIZER =
            new DataContractJsonSerializer(typeof(IpcMessage));

        private static readonly UTF8Encoding UTF8 = new UTF8Encoding(false);

        private readonly Stream stream;
        private readonly object writeLock = new object();
        /// <summary>
        /// Stream chunks land here first and are then appended to pending, which holds bytes
        /// received but not yet consumed as a message.
        /// </summary>
        private readonly byte[] readBuffer = new byte[8192];
        private readonly MemoryStream pending = new MemoryStream();

        public IpcChannel(Stream stream)
        {
            this.stream = stream;
        }

        public void Write(IpcMessage message)
        {
            // Serializing before taking the lock keeps the locked section down to the raw writes.
            byte[] payload;
            using (MemoryStream buffer = new MemoryStream())
            {
                SERIALIZER.WriteObject(buffer, message);
                payload = buffer.ToArray();
            }
            lock (writeLock)
            {
                stream.Write(payload, 0, payload.Length);
                stream.WriteByte((byte)'\n');
                stream.Flush();
            }
        }

        /// <summary>Null = canale chiuso dall'altra parte.</summary>
        public IpcMessage Read()
        {
            while (true)
            {
                IpcMessage message = TakeLine();
                if (message != null)
                {
                    return message;
                }
                // This runs only when pending holds no full line. A result of 0 means the peer
                // closed, and any partial line left in pending is dropped. Example: the chunks
                // {A}\n{B and then }\n yield {A}, then {B} after the second read.
                int read = stream.Read(readBuffer, 0, readBuffer.Length);
                if (read <= 0)
                {
                    return null;
                }
                // Posizione a riposo all'inizio del buffer: append in coda.
                long restore = pending.Position;
                pending.Position = pending.Length;
                pending.Write(readBuffer, 0, read);
                pending.Position = restore;
            }
        }

        /// <summary>
        /// Scans from pending.Position for LF. On a match it deserializes the bytes before it,
        /// replaces pending with the bytes after it at Position 0, and returns the message; for an
        /// empty line it recurses instead, so blank lines are skipped. With no LF it returns null
        /// and leaves pending untouched.
        /// </summary>
        private IpcMessage TakeLine()
        {
            byte[] data = pending.ToArray();
            int start = (int)pending.Position;
            for (int index = start; index < data.Length; index++)
            {
                if (data[index] != '\n')
                {
                    continue;
                }
                int lineLength = index - start;
                IpcMessage message = null;
                if (lineLength > 0)
                {
                    using (MemoryStream line = new MemoryStream(data, start, lineLength))
                    {
                        // Malformed JSON makes ReadObject throw, and the exception propagates out
                        // of Read.
                        message = (IpcMessage)SERIALIZER.ReadObject(line);
                    }
                }
                // Residuo dopo il separatore, al posto del buffer corrente.
                byte[] rest = new byte[data.Length - index - 1];
                Array.Copy(data, index + 1, rest, 0, rest.Length);
                pending.SetLength(0);
                pending.Write(rest, 0, rest.Length);
                pending.Position = 0;
                if (message != null)
                {
                    return message;
                }
                return TakeLine();
            }
            return null;
        }

        public void Dispose()
        {
            // Only the buffer is disposed; the stream given to the constructor stays open.
            pending.Dispose();
        }
    }
}
