// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), built where Edge's WebView2
// runtime and COM do not exist. It renders nothing and runs no scripts: a navigation that no
// NavigationStarting handler cancels fetches the address with a plain HTTP GET and shows the text
// it got back, or the error's message.
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        Uri source;

        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                if (!CoreWebView2.Navigating(value.AbsoluteUri)) return;
                source = value;
                Fetch(value);
            }
        }

        async void Fetch(Uri address)
        {
            try
            {
                using (var client = new WebClient()) Text = await client.DownloadStringTaskAsync(address);
            }
            catch (Exception ex) { Text = ex.Message; }
        }
    }
}
