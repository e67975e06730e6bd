using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using it.dratefen.logger;
using it.dratefen.vpnbox.ipc;

namespace it.dratefen.vpnbox.service
{
    /// <summary>
    /// Supervisiona un processo openvpn assegnato a uno slot: flag di I/O nascosto e finestra
    /// nascosta, assegnazione a un Job Object, uscita ordinata tramite evento
    /// con timeout e kill. Lo stato ottenuto dalle righe di log viene pubblicato agli abbonati.
    /// </summary>
    public class TunnelSupervisor
    {
        private Process process;
        private EventWaitHandle exitEvent;
        private JobObject job;
        private Thread watcher;
        private LogTailer tailer;
        private string adapter;
        private readonly object sync = new object();
        private readonly object stateSync = new object();
        private readonly List<Action<IpcMessage>> subscribers = new List<Action<IpcMessage>>();
        private volatile bool stopping;
        private volatile bool restarting;

        public TunnelSupervisor(TunnelSlot slot)
        {
            Slot = slot;
            State = TunnelState.Idle;
            Ip = "0.0.0.0";
        }

        /// <summary>Slot gestito da questa istanza.</summary>
        public TunnelSlot Slot { get; private set; }

        /// <summary>Stato corrente del tunnel.</summary>
        public TunnelState State { get; private set; }

        /// <summary>IP VPN assegnato (o l'IP dell'adapter Windows).</summary>
        public string Ip { get; private set; }

        /// <summary>Titolare corrente dello slot.</summary>
        public string Owner { get; set; }

        /// <summary>True se openvpn.exe è in esecuzione per questo slot.</summary>
        public bool Running
        {
            get
            {
                lock (sync)
                {
                    return process != null && !process.HasExited;
                }
            }
        }

        /// <summary>Aggiunge un abbonato agli eventi del tunnel.</summary>
        public void Subscribe(Action<IpcMessage> handler)
        {
            lock (subscribers)
            {
                subscribers.Add(handler);
            }
        }

        /// <summary>Rimuove un abbonato.</summary>
        public void Unsubscribe(Action<IpcMessage> handler)
        {
            lock (subscribers)
            {
                subscribers.Remove(handler);
            }
        }

        private void Publish(IpcMessage message)
        {
            // Handlers run on a copy of the list, so they can Subscribe or Unsubscribe during
            // delivery. A handler that throws does not stop delivery to the others.
            Action<IpcMessage>[] snapshot;
            lock (subscribers)
            {
                snapshot = subscribers.ToArray();
            }
            foreach (Action<IpcMessage> h in snapshot)
            {
                try
                {
                    h(message);
                }
                catch (Exception e)
                {
                    Logger.Add(LogLevel.TRACE, $"Evento non consegnato [{e.Message}]", e);
                }
            }
        }

        private void PublishLog(string line)
        {
            ConfigStore.AppendLog(Slot, line);
            Publish(IpcMessage.Log(Slot.ToString(), line));
        }

        private void PublishState(TunnelState state)
        {
            lock (stateSync)
            {
                // Repeated log lines that map to the same state publish nothing. Publishing
                // happens after the lock is released, so handlers never run while stateSync is
                // held.
                if (State == state)
                {
                    return;
                }
                State = state;
            }
            Publish(IpcMessage.StateEvent(Slot.ToString(), state, Ip));
        }

        /// <summary>
        /// Avvia openvpn.exe. Se profile è null, usa il profilo gestito già scritto nello
        /// slot (tunnel di macchina); se è valorizzato scrive il profilo prima dell'avvio.
        /// </summary>
        public void Start(TunnelProfile profile)
        {
            // The adapter is prepared outside the lock. The dev name is stored in adapter only
            // after the checks below pass.
            string dev = TapManager.EnsureAdapter(Slot);
            lock (sync)
            {
                // Running takes sync again. Monitor locks are reentrant, so this does not block.
                if (Running)
                {
                    throw new InvalidOperationException(Ipc.ERROR_BUSY);
                }

                string ovpn;
                if (profile != null)
                {
                    ovpn = ConfigStore.WriteProfile(profile, Slot);
                }
                else
                {
                    ovpn = ConfigStore.OvpnFile(Slot);
                }
                if (!File.Exists(ovpn))
                {
                    throw new InvalidOperationException($"Profilo assente per lo slot {Slot}");
                }
                if (!File.Exists(OpenVpn.PATH_EXE()))
                {
                    throw new InvalidOperationException("OpenVPN non trovato in " + OpenVpn.PATH_EXE());
                }

                this.adapter = dev;
                if (job != null)
                {
                    job.Dispose();
                    job = null;
                }
                if (exitEvent != null)
                {
                    exitEvent.Dispose();
                    exitEvent = null;
                }
                // The event name gets a fresh Guid on every start, so each run gets its own new
                // event and never reuses a handle left over from an earlier run of the same slot.
                // The Global\ prefix makes the name visible across sessions. The same name is
                // handed to openvpn through --service, with 0 as the initial state argument.
                string eventName = $"Global\\DratefenVpnExit_{Slot}_{Guid.NewGuid():N}";
                exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);

                // openvpn.exe scrive i propri messaggi direttamente sul file di log
                string rawLog = ConfigStore.RawLogFile(Slot);
                try
                {
                    // The log is truncated so the tailer does not replay lines from the previous
                    // run. Any failure to truncate is ignored.
                    File.WriteAllText(rawLog, string.Empty);
                }
                catch
                {
                }

                ProcessStartInfo psi = new ProcessStartInfo(OpenVpn.PATH_EXE());
                psi.Arguments = $"--config \"{ovpn}\" --dev-node \"{dev}\" --ncp-ciphers AES-256-GCM:AES-128-GCM:AES-256-CBC --cipher AES-256-CBC --verb 3 --log \"{rawLog}\" --service {eventName} 0";
                psi.WorkingDirectory = OpenVpn.PATH_INSTALL();
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                stopping = false;
                Ip = "0.0.0.0";
                // Lo stato diventa Starting qui, prima che processo e tailer partano: una riga
                // letta subito (Connected) o un'uscita immediata non vengono poi riportate a
                // Starting. L'evento esce dopo il lock.
                lock (stateSync)
                {
                    State = TunnelState.Starting;
                }

                job = new JobObject();
                process = Process.Start(psi);
                // The process is placed in the job only after it has started.
                job.Assign(process);
                process.OutputDataReceived += OnOutput;
                process.ErrorDataReceived += OnError;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                tailer = new LogTailer(rawLog, OnLogLine);
                tailer.Start();

                watcher = new Thread(Watch)
                {
                    IsBackground = true
                };
                watcher.Start();
            }

            // The log line and the state change are published after sync is released, so
            // subscriber code never runs under the supervisor lock.
            PublishLog($"openvpn.exe avviato su adapter \"{dev}\" (slot {Slot})");
            Publish(IpcMessage.StateEvent(Slot.ToString(), TunnelState.Starting, Ip));
        }

        /// <summary>
        /// Uscita ordinata tramite il segnale di uscita OpenVPN (evento nominato); se non
        /// termina entro il timeout il processo viene terminato forzatamente.
        /// </summary>
        public void Stop(bool wipe = true)
        {
            Process p;
            EventWaitHandle ev;
            lock (sync)
            {
                stopping = true;
                p = process;
                ev = exitEvent;
            }
            // With nothing running, the tailer is still stopped and the slot wiped if requested,
            // so a call on an idle slot leaves it clean.
            if (p == null)
            {
                StopTailer();
                if (wipe)
                {
                    ConfigStore.Wipe(Slot);
                }
                return;
            }
            try
            {
                if (ev != null)
                {
                    ev.Set();
                }
                // openvpn gets 3000 ms to leave on the exit event. After that it is killed and
                // given up to 2000 ms more.
                if (!p.WaitForExit(3000))
                {
                    PublishLog("uscita ordinata non completata: il processo viene terminato");
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                    }
                    p.WaitForExit(2000);
                }
            }
            catch (Exception e)
            {
                Logger.Add(LogLevel.WARNING, $"Stop tunnel {Slot} [{e.Message}]", e);
            }
            StopTailer();
            if (wipe)
            {
                ConfigStore.Wipe(Slot);
            }
        }

        /// <summary>Arresto e riavvio del tunnel con il profilo già presente nello slot.</summary>
        public void Restart()
        {
            // While this is set, Watch reports the old process's exit as Reconnecting instead of
            // Disconnected or Failed.
            restarting = true;
            try
            {
                // Passing false keeps the slot's profile on disk, so Start(null) can find it
                // through OvpnFile.
                Stop(false);
                Start(null);
            }
            finally
            {
                restarting = false;
            }
        }

        private void OnLogLine(string line)
        {
            PublishLog(line);
            Interpret(line);
        }

        private void StopTailer()
        {
            LogTailer t;
            lock (sync)
            {
                t = tailer;
                tailer = null;
            }
            if (t != null)
            {
                t.Stop();
            }
        }

        /// <summary>
        /// Ferma la lettura del log raw solo se il processo con cui è stata avviata è ancora
        /// quello corrente: evita di spegnere il tailer del tunnel riavviato nel frattempo.
        /// </summary>
        private void StopTailerIfOwner(Process owner)
        {
            LogTailer t;
            lock (sync)
            {
                if (process != owner)
                {
                    return;
                }
                t = tailer;
                tailer = null;
            }
            if (t != null)
            {
                t.Stop();
            }
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the redirected stream and carries no line.
            if (e.Data == null)
            {
                return;
            }
            PublishLog(e.Data);
            Interpret(e.Data);
        }

        private void OnError(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            PublishLog("STDERR: " + e.Data);
            // Lines from stderr are interpreted like stdout lines, so an error stream message can
            // also change the state.
            Interpret(e.Data);
        }

        private void Interpret(string line)
        {
            string ip;
            if (OpenVpnLogParser.TryGetVpnIp(line, out ip))
            {
                Ip = ip;
            }
            if (OpenVpnLogParser.IsConnected(line))
            {
                // When the log yielded no address, the IPv4 address of the Windows adapter is
                // used. If that is not found either, the value stays 0.0.0.0.
                if (Ip == "0.0.0.0")
                {
                    Ip = AdapterIp(adapter) ?? "0.0.0.0";
                }
                PublishState(TunnelState.Connected);
            }
            else if (OpenVpnLogParser.IsAuthFailed(line))
            {
                PublishState(TunnelState.AuthFailed);
            }
            else if (OpenVpnLogParser.IsRestart(line))
            {
                PublishState(TunnelState.Reconnecting);
            }
            else if (OpenVpnLogParser.IsConnectRetry(line))
            {
                PublishState(TunnelState.ConnectRetry);
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of the adapter whose name matches, ignoring case. Returns
        /// null if there is no match, no IPv4 address, or an enumeration error.
        /// </summary>
        private static string AdapterIp(string adapterName)
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic
                    in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!string.Equals(nic.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var address = System.Linq.Enumerable.FirstOrDefault(nic.GetIPProperties().UnicastAddresses,
                        a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (address != null)
                    {
                        return address.Address.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Add(LogLevel.TRACE, $"IP adapter non leggibile [{e.Message}]", e);
            }
            return null;
        }

        private void Watch()
        {
            // This reads the field without the lock. The thread is started inside Start's lock
            // right after the assignment, so it sees the process just launched.
            Process p = process;
            if (p == null)
            {
                return;
            }
            try
            {
                p.WaitForExit();
                // This stops the tailer only if the process is still current, so a tailer started
                // by a newer run is left alone.
                StopTailerIfOwner(p);
                PublishLog($"openvpn.exe terminato (exit {p.ExitCode})");
                lock (sync)
                {
                    // E' gia' partito un processo nuovo (Restart, o Start dopo Stop): il suo
                    // stato non e' di questo processo.
                    if (process != p)
                    {
                        return;
                    }
                }
                if (restarting)
                {
                    PublishState(TunnelState.Reconnecting);
                }
                else
                {
                    // A non-zero exit code counts as an error only when no Stop was requested. An
                    // exit caused by Stop is reported as Disconnected whatever its code.
                    bool error = !stopping && p.ExitCode != 0;
                    PublishState(error ? TunnelState.Failed : TunnelState.Disconnected);
                }
            }
            catch (Exception e)
            {
                // If waiting or reading the exit code fails, the tunnel is reported as Failed. The
                // finally block still releases the resources.
                Logger.Add(LogLevel.WARNING, $"Watch tunnel {Slot} [{e.Message}]", e);
                PublishState(TunnelState.Failed);
            }
            finally
            {
                // release ordinato delle risorse: il tailer cessa anche se il processo muore
                // senza che Stop venga invocato
                LogTailer t = null;
                lock (sync)
                {
                    // Cleanup happens only if this watcher's process is still the current one.
                    // After a Restart, a new process, job, event and tailer may already be in
                    // place, and they must not be released by the old process's watcher.
                    if (process == p)
                    {
                        t = tailer;
                        tailer = null;
                        if (job != null)
                        {
                            job.Dispose();
                            job = null;
                        }
                        if (exitEvent != null)
                        {
                            exitEvent.Dispose();
                            exitEvent = null;
                        }
                        process = null;
                    }
                }
                if (t != null)
                {
                    t.Stop();
                }
                p.Dispose();
            }
        }
    }
}
