/*
 * Runs MsiEngine on small text packages and checks the progress fractions, step names and errors
 * it reports. Package writes a temp file whose first line is a fresh ProductCode, so the first
 * install of it is new and a second is a repair. Reports records both kinds of report as strings,
 * in the order they arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PreviewMonitorSetup.Tests {

// MsiEngine through the msi.dll stand-in, on packages written here (their format: stubs/windows.c).
public class InstallerTests
{
    // The fractions, rounded, and the steps, in the order they came.
    private sealed class Reports : IProgress<double>, IProgress<string>
    {
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Fractions are rounded to four places and printed in the invariant culture, so the
        /// expected string does not depend on the machine's decimal separator.
        /// </summary>
        public void Report(double value) { Seen.Add(Math.Round(value, 4).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        public void Report(string value) { Seen.Add(value); }
    }

    private static string Package(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "ProductCode {" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" }.Concat(lines));
        return path;
    }

    [Fact]
    public void ReportsProgressAndStepsThenRepairs()
    {
        var log = Path.GetTempFileName();
        Log.Start(log, "test", new Options());
        var package = Package(
            "progress 1: 0 2: 100 3: 0 4: 1",
            "progress 1: 2 2: 50",
            "actiondata File: PremiereLiveCtrl.acsrf",
            "actionstart ExecFirewallExceptionsInstall",
            "progress 1: 2 2: 50",
            "progress 1: 0 2: 1000 3: 0 4: 0",
            "progress 1: 1 2: 100 3: 1",
            "actiondata File: PremiereLive.prm",
            "actiondata File: PremiereLiveCtrl.acsrf",
            "progress 1: 2 2: 2",
            "actionstart ExecFirewallExceptionsInstall",
            "progress 1: 2 2: 298",
            "actionstart RegisterProduct",
            "progress 1: 2 2: 500",
            "exit 0");
        var reports = new Reports();
        var engine = new MsiEngine(reports, reports);

        // The script generation fills the first tenth, the execution the rest; a step of 0.2% is
        // not reported, and the firewall is done when the next action starts.
        Assert.Equal(MsiEngine.Success, engine.Install(package, log, IntPtr.Zero));
        // No step appears before 0.1: the file and action lines seen during script generation add
        // none. During execution each step appears once, between the fractions.
        Assert.Equal("0.05 0.1 0.19 plugin 0.28 controlSurface 0.55 firewall 1", string.Join(" ", reports.Seen));
        Assert.Null(engine.LastError);

        reports.Seen.Clear();
        // Running the same package again gives the same reports, and only the log tells the repair
        // apart.
        Assert.Equal(MsiEngine.Success, engine.Install(package, log, IntPtr.Zero));
        Assert.Equal("0.05 0.1 0.19 plugin 0.28 controlSurface 0.55 firewall 1", string.Join(" ", reports.Seen));
        // Both runs log their ProductCode line; the first must end as a new install and the second
        // as a repair.
        var installs = File.ReadAllLines(log).Where(l => l.Contains("install: ProductCode")).ToArray();
        Assert.EndsWith("new install or upgrade", installs[0]);
        Assert.EndsWith("already installed, repairing", installs[1]);
    }

    [Fact]
    public void KeepsTheErrorOfAFailedInstall()
    {
        Log.Start(Path.GetTempFileName(), "test", new Options());
        var engine = new MsiEngine(new Reports(), new Reports());
        // The text of the error line is kept as LastError, and the number on the exit line is
        // returned as the code.
        var package = Package("error Error 1603. A fatal error occurred during installation.", "exit 1603");
        Assert.Equal(1603, engine.Install(package, Log.Path, IntPtr.Zero));
        Assert.Equal("Error 1603. A fatal error occurred during installation.", engine.LastError);
    }
}

}
