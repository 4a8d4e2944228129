/*
 * Hosts the setup page in a WebView2 control and answers its JSON messages one type at a time.
 * ShowPage runs on Load: it points the loader at the extracted payload and maps HostName to the
 * payload's ui folder. It subscribes OnMessage before navigating to the page. Each message either
 * reads state (apps, hosts) or starts work (closeApps, install, enable) and replies through Post.
 * When options.DryRun is set, the working branches call the DryRun object instead of AdobeApps,
 * AdobeHosts or MsiEngine. Post needs the CoreWebView2 that ShowPage creates, so nothing can be
 * sent before the page is shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PreviewMonitorSetup {

// The setup window: one WebView2 showing ui/index.html, which drives the setup through its
// messages. A dry run answers them from DryRun; otherwise they reach the installer and the apps.
internal sealed class SetupForm : Form
{
    private const string HostName = "setup.previewmonitor";

    public SetupForm(Options options, Payload payload)
    {
        this.options = options;
        this.payload = payload;
        // dryRun stays null outside a dry run, and each branch that does work tests it to choose
        // between the simulation and the real call.
        dryRun = options.DryRun ? new DryRun() : null;
        Text = "Install PreviewMonitor";
        ClientSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(webView);
        Load += async (sender, e) => await ShowPage();
    }

    private readonly Options options;
    private readonly Payload payload;
    private readonly DryRun dryRun;
    private readonly WebView2 webView = new WebView2 { Dock = DockStyle.Fill };
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    // The messages the page sends: what it asks for, and the chosen host ids when it turns them on.
    private sealed class PageMessage
    {
        public string Type { get; set; }
        public string[] Ids { get; set; }
    }

    private async Task ShowPage()
    {
        // The loader folder has to be set before CreateAsync, which looks for the WebView2 loader
        // there; here it is the payload's root.
        CoreWebView2Environment.SetLoaderDllFolderPath(payload.Root);
        // User data is kept in the payload's own folder rather than a default location.
        var environment = await CoreWebView2Environment.CreateAsync(null, payload.WebViewDataDir);
        await webView.EnsureCoreWebView2Async(environment);
        var core = webView.CoreWebView2;
        // Dev tools and the default context menus are both on only when options.Dev is set.
        core.Settings.AreDevToolsEnabled = options.Dev;
        core.Settings.AreDefaultContextMenusEnabled = options.Dev;
        core.SetVirtualHostNameToFolderMapping(HostName, payload.UiDir, CoreWebView2HostResourceAccessKind.Allow);
        // Each message is read into PageMessage; members the page does not send stay null, so Ids
        // may be null.
        core.WebMessageReceived += (sender, e) => OnMessage(json.Deserialize<PageMessage>(e.WebMessageAsJson));
        core.Navigate("https://" + HostName + "/index.html");
    }

    /// <summary>
    /// This is async void because it is an event handler; awaits resume on the UI thread, so a new
    /// message can be handled while an earlier install or enable is still awaiting. Unknown types
    /// are logged and otherwise ignored.
    /// </summary>
    private async void OnMessage(PageMessage message)
    {
        Log.Write("page: " + message.Type);
        switch (message.Type)
        {
            case "ready":
                // Answers with the product version and the update and dry-run switches.
                Post(new { type = "ready", version = Application.ProductVersion, update = options.Update, dryRun = options.DryRun });
                break;
            case "apps":
                PostApps();
                break;
            case "closeApps":
                if (dryRun != null) await dryRun.CloseApps();
                else AdobeApps.AskToClose();
                // The list is sent again after the close request, so the page sees which apps are
                // still open.
                PostApps();
                break;
            case "install":
                await Install();
                break;
            case "hosts":
                // Each host becomes an anonymous object whose member names are the JSON keys the
                // page reads, and its icon is a data URL built from the host's exe.
                Post(new
                {
                    type = "hosts",
                    hosts = (dryRun != null ? dryRun.Hosts : AdobeHosts.Find()).Select(h => new
                    {
                        id = h.Id, name = h.Name, app = h.App, version = h.Version,
                        ready = h.Ready, enabled = h.Enabled, icon = AppIcons.DataUrl(h.ExePath)
                    })
                });
                break;
            case "enable":
                // A message without ids becomes an empty list rather than passing null on.
                var ids = message.Ids ?? new string[0];
                // The real enable runs on a pool thread so the window keeps responding, and the
                // await returns here on the UI thread.
                var result = dryRun != null ? await dryRun.Enable(ids) : await Task.Run(() => AdobeHosts.Enable(ids));
                // The enable step is posted only on code 0, but the enabled message goes out in
                // every case with its code and text.
                if (result.Code == 0) PostStep(SetupSteps.Enable);
                Post(new { type = "enabled", code = result.Code, text = result.Text });
                break;
            case "close":
                Close();
                break;
        }
    }

    private void PostApps()
    {
        // This follows the same dry-run switch as the hosts list, and each app's icon is turned
        // into a data URL.
        var apps = dryRun != null ? dryRun.RunningApps : AdobeApps.Running();
        Post(new { type = "apps", apps = apps.Select(a => new { name = a.Name, busy = a.Busy, icon = AppIcons.DataUrl(a.ExePath) }) });
    }

    private async Task Install()
    {
        // Progress<T> captures this thread's context, so reports made on the install thread are
        // posted back here and Post runs on the UI thread.
        var fraction = new Progress<double>(value => Post(new { type = "progress", fraction = value }));
        var step = new Progress<string>(PostStep);
        int code;
        string error;
        if (dryRun != null)
        {
            code = await dryRun.Install(fraction, step);
            error = dryRun.LastError;
        }
        else
        {
            var engine = new MsiEngine(fraction, step);
            // The window handle is read here on the UI thread, before Task.Run, and passed to the
            // engine as owner.
            var owner = Handle;
            code = await Task.Run(() => engine.Install(payload.MsiPath, Log.Path, owner));
            error = engine.LastError;
        }
        // The reports are posted to this thread; yielding once lets those still queued reach the
        // page before the result.
        await Task.Yield();
        Log.Write("install: exit code " + code + (error != null ? ", " + error : ""));
        // After either success code, every step in SetupSteps.Msi is posted again, so the page
        // sees them all even if some were not reported during the run.
        if (code == MsiEngine.Success || code == MsiEngine.SuccessRebootRequired)
        {
            foreach (var name in SetupSteps.Msi)
            {
                PostStep(name);
            }
        }
        // The members are named code and error, so the JSON carries those keys; error is null when
        // the engine kept none.
        Post(new { type = "installed", code, error });
    }

    private void PostStep(string name)
    {
        Post(new { type = "step", step = name });
    }

    private void Post(object message)
    {
        // All messages go through the shared serializer and must be sent on the thread that owns
        // the CoreWebView2.
        webView.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
    }
}

}
