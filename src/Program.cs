using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PreviewMonitorSetup {

// The bootstrapper's entry point. It extracts the page it shows and the MSI
// it runs from its own file, so there is nothing to deliver beside it.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Install PreviewMonitor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // 87 is the Windows code for an invalid parameter, returned when the arguments cannot
            // be parsed.
            return 87;
        }

        // Logging starts before extraction so failures while unpacking are recorded too.
        Log.Start(options.LogPath, Application.ProductVersion, options);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Run the form in a separate, non-inlined method, so the embedded
        // assemblies it needs are only loaded once the resolver is registered.
        using (var payload = Payload.Extract(withMsi: !options.DryRun))
        {
            // The resolver must be registered before Run is compiled, because the JIT loads
            // SetupForm's WebView2 dependencies when it compiles that method.
            AppDomain.CurrentDomain.AssemblyResolve += payload.ResolveAssembly;
            Run(options, payload);
        }
        // The exit code is always 0 here, whatever the install returned.
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(Options options, Payload payload)
    {
        using (var form = new SetupForm(options, payload))
        {
            Application.Run(form);
        }
    }
}

// The names of the progress steps; Msi lists those the installer reports.
internal static class SetupSteps
{
    public const string Plugin = "plugin";
    public const string ControlSurface = "controlSurface";
    public const string Firewall = "firewall";
    public const string Enable = "enable";

    /// <summary>
    /// Enable is left out because the MSI does not report it; its steps come from other messages.
    /// </summary>
    public static readonly string[] Msi = { Plugin, ControlSurface, Firewall };
}

}
