/*
 * Both modes share OnStart and OnStop. Start opens a WCF endpoint whose calls go to the Controller
 * singleton, then initializes the InstallationManager and sets the state to Scanned. Stop notifies
 * the Controller, disposes the manager and then closes the host.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Runs as a Windows service, or with --console from a terminal until Ctrl+C.
    /// </summary>
    public class Program : ServiceBase
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        private ServiceHost _host;

        public static void Main(string[] args)
        {
            if (!args.Contains("--console"))
            {
                Run(new Program { ServiceName = "PrisaRix" });
                return;
            }

            // Only console mode configures log4net here. BasicConfigurator adds a console appender
            // to the repository of Logging's assembly, so log lines show in the terminal.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Logging).Assembly));
            var program = new Program();
            var stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from ending the process at once. Control then returns
            // past WaitOne, and OnStop still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            program.OnStart(args);
            Console.WriteLine("PrisaRix service listening on {0}; Ctrl+C stops it.", PrisaRixWcfClient.ServiceAddress);
            stop.WaitOne();
            program.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Log.Info("Starting service.");
            // A ServiceHost built from an object serves every call with that single Controller
            // instance.
            _host = new ServiceHost(Controller.Instance);
            _host.AddServiceEndpoint(typeof(IPrisaRixService), PrisaRixWcfClient.CreateBinding(), PrisaRixWcfClient.ServiceAddress);
            _host.Open();
            InstallationManager.Instance.Initialize();
            Controller.Instance.SetState(AppState.Scanned);
        }

        protected override void OnStop()
        {
            Log.Info("Stopping service.");
            Controller.Instance.ServiceShuttingDown();
            InstallationManager.Instance.Dispose();
            _host.Close();
        }
    }
}
