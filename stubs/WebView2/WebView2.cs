// Stand-in for Microsoft.Web.WebView2 (the Edge browser control: Windows only, a renderer). It keeps the package's
// namespaces and only the members MelnoRia calls. It renders nothing and runs no script: the host's part (the page)
// hands it messages with ReceiveWebMessage, which raises WebMessageReceived, and reads what the add-in posts from
// WebMessagePosted.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
            set => (CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialized")).Navigate(value.AbsoluteUri);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                System.IO.Directory.CreateDirectory(userDataFolder);
            }

            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>The host's side: each message the add-in posts to the page, as JSON.</summary>
        public event Action<string> WebMessagePosted;

        public void Navigate(string uri) => Source = uri;

        public void PostWebMessageAsJson(string webMessageAsJson) => WebMessagePosted?.Invoke(webMessageAsJson);

        /// <summary>No script engine: the script is not run and the result is JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>The host's side: the page posts a message (JSON) to the add-in.</summary>
        public void ReceiveWebMessage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }

        public string WebMessageAsJson { get; }
    }
}
