/*
 * Runs the built exe end to end through SetupRun, writing page messages to its standard input and
 * reading replies from standard output. One test uses --DRY-RUN with app folders and prefs files
 * in a temp home. It walks through ready, apps, closeApps, a failing then passing install, hosts,
 * enable and close. The other test takes the real install path, with a PowerShell script in the
 * working folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PreviewMonitorSetup.Tests {

// Setup from start to finish through the built exe, its page played over standard input and output.
public class SetupTests
{
    /// <summary>
    /// These are the three install steps in the order they must first appear, joined the way
    /// StepsOf joins them.
    /// </summary>
    private const string Steps = "{\"type\":\"step\",\"step\":\"plugin\"} {\"type\":\"step\",\"step\":\"controlSurface\"} {\"type\":\"step\",\"step\":\"firewall\"}";

    private static string StepsOf(System.Collections.Generic.IEnumerable<string> messages)
    {
        // Distinct keeps the first of each step message, so the steps posted again after a
        // successful install leave the order unchanged.
        return string.Join(" ", messages.Where(m => m.StartsWith("{\"type\":\"step\"")).Distinct());
    }

    // How After Effects writes the plug-in path into its prefs keys.
    private static string PrefsKey(string path)
    {
        // Keeps ASCII letters, digits and dots and writes any other character as its code between
        // underscores; for example a slash becomes _47_ and a space _32_.
        return string.Concat(path.Select(c => c < 128 && char.IsLetterOrDigit(c) || c == '.' ? c.ToString() : "_" + (int)c + "_"));
    }

    [Fact]
    public void DryRunFromStartToFinish()
    {
        using (var run = new SetupRun())
        {
            // Beside the Premiere Pro 2025 that was opened, with its control surface on: a Premiere
            // too old to list, and an After Effects 25.3 with both transmit keys on.
            SetupRun.Write(Path.Combine(run.ProgramFiles, "Adobe", "Adobe Premiere Pro 2020", "Adobe Premiere Pro.exe"), "");
            SetupRun.Write(Path.Combine(run.Home, ".config", "Adobe", "Premiere Pro", "25.0", "ControlSurface", "ControlSurfaceSettings.xml"),
                "<key>ActivePluginIDs</key>\n<prop.list><ustring>com.premierelive.controlsurface</ustring></prop.list>");
            SetupRun.WriteAfterEffects(Path.Combine(run.ProgramFiles, "Adobe", "Adobe After Effects 2025", "Support Files", "AfterFX.exe"));
            var key = "TransmitSerializedData" + PrefsKey(Path.Combine(run.ProgramFiles, @"Adobe\Common\Plug-ins\7.0\MediaCore\PremiereLive.prm")) + "0EnabledVideo";
            SetupRun.Write(Path.Combine(run.Home, ".config", "Adobe", "After Effects", "25.3", "Adobe After Effects 25.3 MC Prefs"),
                "<TransmitEnabledKey>true</TransmitEnabledKey><" + key + ">true</" + key + ">");
            run.Start("--DRY-RUN");

            run.Send("{\"type\":\"ready\"}");
            // --DRY-RUN in capitals still sets the dry-run flag in the ready reply.
            Assert.Equal("{\"type\":\"ready\",\"version\":\"1.0.0\",\"update\":false,\"dryRun\":true}", run.Next("ready"));
            run.Send("{\"type\":\"apps\"}");
            Assert.Equal("{\"type\":\"apps\",\"apps\":[{\"name\":\"Adobe Premiere Pro\",\"busy\":false,\"icon\":null}]}", run.Next("apps"));
            run.Send("{\"type\":\"closeApps\"}");
            // After closeApps the dry run reports no running apps.
            Assert.Equal("{\"type\":\"apps\",\"apps\":[]}", run.Next("apps"));

            run.Send("{\"type\":\"install\"}");
            // The first dry-run install fails with 1603, and a progress report of 0.6 comes just
            // before the result; the second install succeeds.
            var failed = run.Until("installed");
            Assert.Equal("{\"type\":\"progress\",\"fraction\":0.6}", failed[failed.Count - 2]);
            Assert.Equal("{\"type\":\"installed\",\"code\":1603,\"error\":\"Error 1603. A fatal error occurred during installation. (dry run)\"}", failed.Last());
            run.Send("{\"type\":\"install\"}");
            var installed = run.Until("installed");
            Assert.Equal(Steps, StepsOf(installed));
            Assert.Equal("{\"type\":\"installed\",\"code\":0,\"error\":null}", installed.Last());

            run.Send("{\"type\":\"hosts\"}");
            // The 2020 folder written above yields no host, so only the hosts 25.0 and 25.3 are
            // listed, in this order, both ready and enabled.
            Assert.Equal("{\"type\":\"hosts\",\"hosts\":["
                + "{\"id\":\"pr:25.0\",\"name\":\"Adobe Premiere Pro 2025\",\"app\":\"premiere\",\"version\":\"25.0\",\"ready\":true,\"enabled\":true,\"icon\":null},"
                + "{\"id\":\"ae:25.3\",\"name\":\"Adobe After Effects 2025\",\"app\":\"aftereffects\",\"version\":\"25.3\",\"ready\":true,\"enabled\":true,\"icon\":null}]}",
                run.Next("hosts"));
            run.Send("{\"type\":\"enable\",\"ids\":[\"pr:25.0\"]}");
            // A successful enable posts the enable step first and then the enabled result.
            Assert.Equal(new[] { "{\"type\":\"step\",\"step\":\"enable\"}", "{\"type\":\"enabled\",\"code\":0,\"text\":\"PreviewMonitor is turned on in: Adobe Premiere Pro 2025.\"}" },
                run.Until("enabled"));

            run.Send("{\"type\":\"close\"}");
            // close ends the process with code 0. The log's first line records the switch in lower
            // case, and the payload folder named in the log is gone after exit.
            Assert.Equal(0, run.Exit());
            Assert.Contains("dev tools off, context menus off", run.Errors);
            var log = File.ReadAllLines(run.LogPath);
            Assert.EndsWith("PreviewMonitor Setup 1.0.0 --dry-run", log[0]);
            var payload = log.Single(l => l.Contains("payload extracted to ")).Split(new[] { "payload extracted to " }, StringSplitOptions.None)[1];
            Assert.False(Directory.Exists(payload));
        }
    }

    // Without --dry-run: the stand-in package through msi.dll's stand-in, and the turn-on through
    // Windows PowerShell's.
    [Fact]
    public void InstallsAndTurnsOn()
    {
        using (var run = new SetupRun())
        {
            // The PowerShell script copied beside the test binaries is put in the run folder,
            // which is the exe's working folder.
            SetupRun.WritePowerShell(run.Folder, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "powershell")));
            run.Start("--dev");

            run.Send("{\"type\":\"install\"}");
            var installed = run.Until("installed");
            Assert.Equal(Steps, StepsOf(installed));
            // The last progress report before the result is the full fraction 1.
            Assert.Equal("{\"type\":\"progress\",\"fraction\":1}", installed.Last(m => m.Contains("progress")));
            Assert.Equal("{\"type\":\"installed\",\"code\":0,\"error\":null}", installed.Last());

            run.Send("{\"type\":\"enable\",\"ids\":[\"pr:25.0\"]}");
            // Outside the dry run, the enabled text names the id rather than the host's display
            // name.
            Assert.Equal(new[] { "{\"type\":\"step\",\"step\":\"enable\"}", "{\"type\":\"enabled\",\"code\":0,\"text\":\"PreviewMonitor is turned on in: pr:25.0\"}" },
                run.Until("enabled"));
            run.Send("{\"type\":\"close\"}");
            Assert.Equal(0, run.Exit());
            // --dev turns on dev tools and context menus, as the line written to standard error
            // when the page is shown reports.
            Assert.Contains("dev tools on, context menus on", run.Errors);
        }
    }
}

}
