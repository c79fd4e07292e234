// Drives a running service as the tray app does, with the tray's own client: check for updates,
// download and install them, then install the BIOS update. Run with Mono's csharp (see README).
using System.Threading;
using PrisaRix.Core.WCF;

var reached = new AutoResetEvent(false);
var waitingFor = AppState.ReadyToDownload;
PrisaRixWcfClient.OnSetAppStateData += data =>
{
    Console.WriteLine("{0}: {1}", data.AppState, string.Join(", ", data.Updates.Select(u => u.PackageId + "=" + u.Status)));
    if (data.AppState == waitingFor) reached.Set();
};
Action<AppState> waitFor = appState => { waitingFor = appState; reached.WaitOne(); };
new PrisaRixWcfClient().Initialize();

PrisaRixWcfClient.PollForUpdates();
waitFor(AppState.ReadyToDownload);
PrisaRixWcfClient.Download(PrisaRixWcfClient.AppStateData.Updates);
waitFor(AppState.ReadyToInstall);
PrisaRixWcfClient.Install(PrisaRixWcfClient.AppStateData.Updates);
waitFor(AppState.UpdatesComplete);
var bios = PrisaRixWcfClient.AppStateData.Updates.Where(u => u.Type.ToUpper() == "BIOS").ToList();
if (bios.Count > 0)
{
    PrisaRixWcfClient.InstallBios(bios);
    waitFor(AppState.Scanned);
}
