using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using AgentShare.Companion.Auth;

namespace AgentShare.Companion;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        if (args.Kind == ExtendedActivationKind.ShareTarget && args.Data is ShareTargetActivatedEventArgs share)
        {
            // The network work runs off the UI thread, so waiting on it here cannot deadlock.
            var op = share.ShareOperation;
            try
            {
                var cfg = AppConfig.Load();
                var oidc = new OidcClient(cfg);
                var server = new ShareServerClient(cfg, () => oidc.GetAccessTokenAsync());
                var agents = Task.Run(() => server.GetAgentsAsync(onlyActive: true)).GetAwaiter().GetResult();
                var id = AgentPicker.Show(agents);
                if (id is null) { Log.Info("share: no agent picked"); return; }
                Task.Run(() => ShareActivation.HandleAsync(op, server, new[] { id })).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error("share activation failed", ex);
                try { op.ReportError("Kunne ikke dele: " + ex.Message); } catch { }
            }
            return;
        }

        Application.Run(new TrayApp());
    }
}
