// Stand-in for Microsoft.Web.WebView2.Core in builds on this machine, where no renderer runs.
// It holds only the members SetupForm calls, each with the package's signature, and relays the
// page's side: each line on standard input is a message from the page, raised on the thread that
// created the CoreWebView2, and each message to the page is written as one line on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        private static string loaderFolder;
        internal string UserDataFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        // As the package does, the loader is looked for in the folder set above.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var completion = new TaskCompletionSource<CoreWebView2Environment>();
            if (loaderFolder == null || !File.Exists(Path.Combine(loaderFolder, "WebView2Loader.dll")))
                completion.SetException(new DllNotFoundException("WebView2Loader.dll is not in " + loaderFolder));
            else
                completion.SetResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
            return completion.Task;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        // A page that is not there is reported, as the renderer's error page would, and then
        // nothing is relayed.
        public void Navigate(string uri)
        {
            var address = new Uri(uri);
            string folder;
            string file = folders.TryGetValue(address.Host, out folder) ? Path.Combine(folder, address.AbsolutePath.TrimStart('/')) : null;
            if (file == null || !File.Exists(file))
            {
                Console.Error.WriteLine("WebView2 stand-in: nothing at " + uri);
                return;
            }
            Console.Error.WriteLine("WebView2 stand-in: showing " + file + "; dev tools " + (Settings.AreDevToolsEnabled ? "on" : "off")
                + ", context menus " + (Settings.AreDefaultContextMenusEnabled ? "on" : "off"));
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var message = new CoreWebView2WebMessageReceivedEventArgs(line);
                    context.Post(_ => WebMessageReceived?.Invoke(this, message), null);
                }
            }) { IsBackground = true }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}
