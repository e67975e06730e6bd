/*
 * Hosts the broker as a Windows service. On start it prepares the configuration layout and the
 * periodic file log, tries to create one adapter per TunnelSlot value, and then starts the
 * PipeServer that accepts client commands. Stop and shutdown follow the same path: they stop the
 * broker first and flush the file log last.
 */
namespace it.dratefen.vpnbox.service
{
    using System;
    using System.ServiceProcess;
    using it.dratefen.logger;
    using it.dratefen.vpnbox.ipc;

    //  Servizio SYSTEM: SCM, pipe del broker e supervisione degli adattatori.
    public class GarneNia : ServiceBase
    {
        public const string SERVICE_NAME = "GarneNia";

        private PipeServer broker;

        public GarneNia()
        {
            this.ServiceName = SERVICE_NAME;
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
            this.AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Add(LogLevel.INFORMATION, "GarneNia: avvio", null);
            ConfigStore.EnsureLayout();
            ServiceLog.Start();

            //  Gli adattatori devono esistere prima del primo tunnel.
            foreach (TunnelSlot slot in Enum.GetValues(typeof(TunnelSlot)))
            {
                try
                {
                    // A failure on one slot is logged and the loop goes on, so the broker still
                    // starts and the remaining slots still get their adapter.
                    TapManager.EnsureAdapter(slot);
                }
                catch (Exception exception)
                {
                    Logger.Add(LogLevel.ERROR, "Adapter " + slot + " non pronto [" + exception.Message + "]", exception);
                }
            }

            this.broker = new PipeServer();
            this.broker.Start();
            Logger.Add(LogLevel.INFORMATION, "GarneNia: in ascolto", null);
        }

        protected override void OnStop()
        {
            Logger.Add(LogLevel.INFORMATION, "GarneNia: arresto", null);
            // The broker is assigned only at the end of OnStart, so it can still be null here.
            if (this.broker != null)
            {
                this.broker.Stop();
            }
            // Runs last so that the messages logged while the tunnels stop still reach the file.
            ServiceLog.Stop();
        }

        //  SHUTDOWN dello SCM: stessa procedura dello stop.
        protected override void OnShutdown()
        {
            this.OnStop();
        }
    }
}
