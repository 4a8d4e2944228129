// Stand-in for Microsoft.Web.WebView2.WinForms in builds on this machine, where no renderer runs:
// a plain control that hands out the stand-in CoreWebView2 (see CoreWebView2.cs).
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Called on the UI thread, so the page's messages are raised there.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                if (environment?.UserDataFolder != null) Directory.CreateDirectory(environment.UserDataFolder);
                CoreWebView2 = new CoreWebView2();
            }
            return Task.CompletedTask;
        }
    }
}
