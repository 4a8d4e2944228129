/*
 * Loads the extracted page in a headless browser, with page-host.js injected to answer its
 * messages, and then checks the DOM it leaves. The hash after the file name passes the scenario to
 * page-host.js. The assertions read the messages the page sent from a data-sent attribute, the id
 * of the first section in the dumped DOM, and one piece of shown text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PreviewMonitorSetup.Tests {

// ui/index.html as the exe extracts it, in headless Chromium, with page-host.js answering its messages.
public class PageTests
{
    [Theory]
    [InlineData("install", "ready apps install hosts enable:pr:25.0", "done", "<p id=\"done-text\">Turned on in pr:25.0</p>")]
    [InlineData("update", "ready apps install", "done", "<p id=\"done-text\">PreviewMonitor is up to date.</p>")]
    [InlineData("retry", "ready apps install apps install", "start", "<p id=\"start-note\" class=\"note\">Setup was cancelled")]
    public void GoesThroughTheScreens(string scenario, string sent, string screen, string shown)
    {
        Log.Start(Path.GetTempFileName(), "test", new Options());
        using (var payload = Payload.Extract(withMsi: false))
        {
            var page = Path.Combine(payload.UiDir, "index.html");
            // Every plain <script> tag gets page-host.js loaded in front of it, so the helper
            // exists before the page's own code runs.
            File.WriteAllText(page, File.ReadAllText(page).Replace("<script>", "<script src=\"page-host.js\"></script><script>"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page-host.js"), Path.Combine(payload.UiDir, "page-host.js"));
            // The virtual time budget lets the page's timers run before --dump-dom prints the DOM
            // to standard output; the other switches keep the browser from updating, syncing or
            // using the network.
            var start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --user-data-dir=\"" + Path.Combine(payload.Root, "chromium") + "\" --virtual-time-budget=5000"
                + " --dump-dom \"file://" + page + "#" + scenario + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var chromium = Process.Start(start))
            {
                // Standard error is read in the background, so a full pipe cannot stall the
                // browser while standard output is read to its end.
                chromium.BeginErrorReadLine();
                var dom = chromium.StandardOutput.ReadToEnd();
                chromium.WaitForExit();
                Assert.Contains("data-sent=\"" + sent + "\"", dom);
                Assert.Equal(screen, Regex.Match(dom, "<section id=\"(\\w+)\">").Groups[1].Value);
                Assert.Contains(shown, dom);
            }
        }
    }
}

}
