// Stand-in for WebView2's core API (Microsoft.Web.WebView2.Core), built where Edge's WebView2
// runtime and COM do not exist. It holds only the members SiloOfficeApp.cs uses; no browser is
// behind it (see WebView2.cs).
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // Nothing raises it: pages are not run here, so none asks for a permission.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        internal bool Navigating(string uri)
        {
            var a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, a);
            return !a.Cancel;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    public enum CoreWebView2PermissionState { Default, Allow }
}
