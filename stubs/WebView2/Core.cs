// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core): the runtime is a Windows-only
// renderer, so here the "page" is this process's standard input and output.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment() { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            // Returns a fixed string in this stub, so a missing runtime is never reported.
            // WebView2 throws WebView2RuntimeNotFoundException then.
            return "stand-in";
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public string UserAgent { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception ex) { InitializationException = ex; }
        public bool IsSuccess => InitializationException == null;
        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
        public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.Unknown;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private static readonly object OutputLock = new object();
        private readonly SynchronizationContext _ui;
        private int _scriptId;

        internal CoreWebView2(SynchronizationContext ui) { _ui = ui; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            WriteLine(webMessageAsJson);
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            WriteLine(javaScript);
            await Task.Yield();
            // Always "null" here; WebView2 returns the script's result as JSON.
            return "null";
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            await Task.Yield();
            return (++_scriptId).ToString();
        }

        internal static void WriteLine(string text)
        {
            lock (OutputLock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        internal void Navigate(Uri source)
        {
            WriteLine(source?.ToString());
            _ui.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
        }

        internal void RaiseWebMessage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }
    }
}
