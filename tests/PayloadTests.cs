/*
 * Extracts the payload twice, first without the package and then with it. It checks which files
 * appear, that Dispose removes the folder, and that ResolveAssembly serves the WebView2 assemblies
 * from the payload rather than from beside the test binaries.
 */
using System;
using System.IO;
using Xunit;

namespace PreviewMonitorSetup.Tests {

public class PayloadTests
{
    [Fact]
    public void ExtractsServesAndRemovesItsFiles()
    {
        Log.Start(Path.GetTempFileName(), "test", new Options());
        string root;
        using (var payload = Payload.Extract(withMsi: false))
        {
            root = payload.Root;
            Assert.True(File.Exists(Path.Combine(payload.UiDir, "index.html")));
            Assert.True(File.Exists(Path.Combine(root, "WebView2Loader.dll")));
            Assert.Null(payload.MsiPath);
            Assert.False(File.Exists(Path.Combine(root, "PreviewMonitor.msi")));
        }
        // Disposing the payload deletes its whole folder.
        Assert.False(Directory.Exists(root));

        using (var payload = Payload.Extract(withMsi: true))
        {
            // Each extraction gets its own root folder.
            Assert.NotEqual(root, payload.Root);
            Assert.Equal(Path.Combine(payload.Root, "PreviewMonitor.msi"), payload.MsiPath);
            Assert.True(File.Exists(payload.MsiPath));

            // The WebView2 assemblies come from the exe's resources, not from beside it.
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Web.WebView2.Core.dll")));
            var core = payload.ResolveAssembly(null, new ResolveEventArgs("Microsoft.Web.WebView2.Core, Version=1.0.4314.35, Culture=neutral, PublicKeyToken=2a8ab48044d2601e"));
            Assert.Equal("Microsoft.Web.WebView2.Core", core.GetName().Name);
            // A bare name resolves to the same assembly object as the full name, so the assembly
            // is loaded only once.
            Assert.Same(core, payload.ResolveAssembly(null, new ResolveEventArgs("Microsoft.Web.WebView2.Core")));
            Assert.Equal("Microsoft.Web.WebView2.WinForms", payload.ResolveAssembly(null, new ResolveEventArgs("Microsoft.Web.WebView2.WinForms")).GetName().Name);
            // A name the payload does not carry resolves to null, which leaves the runtime's usual
            // load failure in place.
            Assert.Null(payload.ResolveAssembly(null, new ResolveEventArgs("Microsoft.Web.WebView2.Wpf")));
        }
    }
}

}
