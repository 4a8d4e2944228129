/*
 * Extracts the setup's embedded resources into a new temporary folder, serves two embedded
 * WebView2 assemblies to the assembly resolver, and removes the folder on dispose. Extract sets
 * Root, UiDir and WebViewDataDir, writes every ui/ resource and the loader DLL, and writes the MSI
 * only when asked, otherwise leaving MsiPath null. ResolveAssembly loads each managed assembly
 * once from resource bytes and caches it. Dispose deletes the folder, or hands removal to a
 * detached PowerShell process when files are still locked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace PreviewMonitorSetup {

// The files the setup extracts from its own resources into a temporary
// folder: the pages under ui/, the WebView2 loader and, unless this is a
// dry run, the MSI.
internal sealed class Payload : IDisposable
{
    private const string UiPrefix = "ui/";
    private const string MsiResource = "PreviewMonitor.msi";
    private const string LoaderResource = "WebView2Loader.dll";

    public static Payload Extract(bool withMsi)
    {
        var payload = new Payload();
        // Twelve hex digits of a new GUID give each extraction its own folder.
        payload.Root = Path.Combine(Path.GetTempPath(), "PreviewMonitorSetup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        payload.UiDir = Path.Combine(payload.Root, "ui");
        payload.WebViewDataDir = Path.Combine(payload.Root, "webview");
        Directory.CreateDirectory(payload.UiDir);

        foreach (var resource in payload.self.GetManifestResourceNames())
        {
            if (resource.StartsWith(UiPrefix, StringComparison.Ordinal))
            {
                // The prefix is stripped, so a resource named ui/x is written as UiDir\x.
                payload.Save(resource, Path.Combine(payload.UiDir, resource.Substring(UiPrefix.Length)));
            }
        }

        payload.Save(LoaderResource, Path.Combine(payload.Root, LoaderResource));

        if (withMsi)
        {
            payload.MsiPath = Path.Combine(payload.Root, MsiResource);
            payload.Save(MsiResource, payload.MsiPath);
        }

        Log.Write("payload extracted to " + payload.Root);
        return payload;
    }

    public string Root { get; private set; }
    public string UiDir { get; private set; }
    public string WebViewDataDir { get; private set; }
    public string MsiPath { get; private set; }

    // The WebView2 assemblies are embedded as plain resources and loaded
    // from this handler.
    public Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        var name = new AssemblyName(args.Name).Name;
        // Any other name returns null, leaving the runtime to keep searching.
        if (Array.IndexOf(ManagedResources, name) < 0)
        {
            return null;
        }

        // The lock and cache give repeated or concurrent requests for a name the same Assembly
        // instead of loading its bytes twice.
        lock (loaded)
        {
            Assembly assembly;
            if (loaded.TryGetValue(name, out assembly))
            {
                return assembly;
            }

            using (var stream = self.GetManifestResourceStream(name + ".dll"))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                // Loaded from bytes, so the assembly needs no file on disk.
                assembly = Assembly.Load(bytes.ToArray());
            }
            loaded[name] = assembly;
            return assembly;
        }
    }

    // When the folder cannot be deleted yet, a hidden PowerShell waits for
    // this process to exit and then retries the removal for a while.
    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
            return;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        // Quotes are doubled because the path is placed inside single-quoted PowerShell literals.
        var path = Root.Replace("'", "''");
        // The script waits for this process to exit, then makes up to 20 removal attempts half a
        // second apart, stopping once the folder is gone.
        var command = string.Format(
            "Wait-Process -Id {0} -ErrorAction SilentlyContinue; ",
            Process.GetCurrentProcess().Id)
            + "for ($i = 0; $i -lt 20 -and (Test-Path -LiteralPath '" + path + "'); $i++) "
            + "{ Remove-Item -LiteralPath '" + path + "' -Recurse -Force -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 500 }";
        // -EncodedCommand takes base64 of UTF-16 text, so the script needs no command-line
        // quoting; the process runs without a window and is not waited for.
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
            + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            Process.Start(startInfo)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            Log.Write("could not schedule removal of " + Root + ": " + ex.Message);
        }
    }

    private readonly Assembly self = typeof(Payload).Assembly;
    private readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] ManagedResources = { "Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.WinForms" };
    /// <summary>
    /// Creates the parent folder first, for nested ui paths, and overwrites an existing file; a
    /// missing resource throws InvalidOperationException naming it.
    /// </summary>
    private void Save(string resource, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var stream = self.GetManifestResourceStream(resource))
        {
            if (stream == null)
            {
                throw new InvalidOperationException("missing embedded resource " + resource);
            }
            using (var file = File.Create(path))
            {
                stream.CopyTo(file);
            }
        }
    }
}

}
