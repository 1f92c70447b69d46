// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.WinForms): a control that draws nothing;
// each line read from standard input is raised on the UI thread as a web message.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        /// <summary>
        /// ZoomFactor is only stored in this stub; the real control applies it as the page's zoom.
        /// </summary>
        public double ZoomFactor { get; set; } = 1D;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                CoreWebView2?.Navigate(value);
            }
        }

        public void BeginInit() { }

        public void EndInit() { }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            await Task.Yield();
            if (CoreWebView2 != null)
                return;

            CoreWebView2 = new CoreWebView2(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            // Unlike the real runtime, whose web messages come from script in the page, this stub
            // raises each non-blank line of standard input as one.
            new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;

                // The page can only talk once the control has a window, as with the real runtime.
                while (!IsHandleCreated && !IsDisposed)
                    Thread.Sleep(50);
                if (IsDisposed)
                    return;

                var json = line;
                try
                {
                    BeginInvoke(new Action(() => CoreWebView2.RaiseWebMessage(json)));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }
    }
}
