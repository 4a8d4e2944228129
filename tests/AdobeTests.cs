/*
 * Checks AdobeHosts.Enable against a shell script placed where PowerShell is looked up, and
 * AdobeApps against a copy of sleep named like the app's exe. Both tests change process-wide
 * state, such as the log, an environment variable, the working folder and a temp file, and restore
 * or delete it at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PreviewMonitorSetup.Tests {

public class AdobeTests
{
    [Fact]
    public void EnableStartsPowerShellWithTheValidIdsOnly()
    {
        Log.Start(Path.GetTempFileName(), "test", new Options());
        var folder = Path.Combine(Path.GetTempPath(), "enable-test-" + Guid.NewGuid().ToString("N"));
        // A PowerShell that answers with its arguments and its own exit code.
        SetupRun.WritePowerShell(folder, "#!/bin/sh\nprintf '%s' \"$*\"\nexit 3\n");
        var workingFolder = Environment.CurrentDirectory;
        // ProgramW6432 sends Program Files to the temp folder, and that is where the expected
        // script and plug-in paths below start.
        Environment.SetEnvironmentVariable("ProgramW6432", folder);
        Environment.CurrentDirectory = folder;
        try
        {
            // An id that carries quotes and extra arguments and an id of an unknown kind are both
            // dropped; with nothing left, Enable returns code 1 and this text.
            var none = AdobeHosts.Enable(new[] { "pr:25.0\" -Targets \"ae:25.3", "xx:25.0" });
            Assert.Equal(1, none.Code);
            Assert.Equal("No Adobe app was selected.", none.Text);

            // pr:2025 is dropped, and the two valid ids are joined by a comma in one -Targets
            // argument. The script's exit code 3 comes back as the code and its printed arguments
            // as the text.
            var result = AdobeHosts.Enable(new[] { "pr:25.0", "pr:2025", "ae:25.3" });
            Assert.Equal(3, result.Code);
            Assert.Equal("-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File " + folder + "/PreviewMonitor/enable-in-premiere.ps1"
                + " -Targets pr:25.0,ae:25.3 -PrmPath " + folder + @"/Adobe\Common\Plug-ins\7.0\MediaCore\PremiereLive.prm", result.Text);
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
            Environment.SetEnvironmentVariable("ProgramW6432", null);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void FindsAndClosesAnOpenAfterEffects()
    {
        Log.Start(Path.GetTempFileName(), "test", new Options());
        var exe = Path.Combine(Path.GetTempPath(), "AfterFX");
        File.Copy("/bin/sleep", exe, overwrite: true);
        using (var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false }))
        {
            RunningApp app = null;
            // This polls up to 50 times, 100 ms apart, which is about five seconds, until the
            // process is listed.
            for (int i = 0; i < 50 && app == null; i++, Thread.Sleep(100))
            {
                app = AdobeApps.Running().SingleOrDefault(a => a.Name == "Adobe After Effects");
            }
            Assert.Equal(exe, app?.ExePath);
            Assert.False(app.Busy);

            // The process must exit within ten seconds of the close request and must then no
            // longer be listed.
            AdobeApps.AskToClose();
            Assert.True(process.WaitForExit(10000));
            Assert.DoesNotContain(AdobeApps.Running(), a => a.Name == "Adobe After Effects");
        }
        File.Delete(exe);
    }
}

}
