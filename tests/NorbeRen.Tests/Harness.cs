using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NORBEZA.Omega;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeRen.Tests
{
    /// <summary>
    /// The test run's install folder (the test output folder, where the launcher keeps its files),
    /// the repository's stand-ins, and stubs/cdn served on 127.0.0.1:18765 as App.config says.
    /// </summary>
    internal static class Install
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Resolved when Install is first used; without a stubs/cdn folder the type initializer
        /// fails and every use of Install throws.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// Shared by all tests; started again only after it has exited.
        /// </summary>
        private static Process _server;

        private static string FindStubs()
        {
            // Walks up through each parent, so stubs is found however deep the build output sits.
            for (var dir = new DirectoryInfo(Dir); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "cdn")))
                    return Path.Combine(dir.FullName, "stubs");
            }
            throw new DirectoryNotFoundException("stubs/cdn not found above " + Dir);
        }

        public static string PathOf(string relative) => Path.Combine(Dir, relative);

        /// <summary>Removes what the launcher wrote, lays the client stand-in and starts the CDN once.</summary>
        public static void Reset()
        {
            // File.Delete ignores a file that is not there, while Directory.Delete throws for a
            // missing folder, hence the check below.
            foreach (var file in new[] { "version.json", "configOptions.xml", "notes.txt", "launcher_settings.json", "client.log", "open.log", "updater.log" })
                File.Delete(PathOf(file));
            foreach (var dir in new[] { "data", "sound", "user", "logs" })
            {
                if (Directory.Exists(PathOf(dir)))
                    Directory.Delete(PathOf(dir), true);
            }

            File.WriteAllText(PathOf("launcher.local.config"),
                "<appSettings><add key=\"LauncherUrl\" value=\"http://127.0.0.1:18765\" /><add key=\"CdnBaseUrl\" value=\"http://127.0.0.1:18765\" /></appSettings>");
            LayClient(Dir);
            // Set on this process, so launcher domains see them and started processes inherit
            // them.
            Environment.SetEnvironmentVariable("NORBEZA_CLIENT_SECONDS", "1");
            Environment.SetEnvironmentVariable("NORBEZA_OPEN_LOG", PathOf("open.log"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            string bin = Path.Combine(Stubs, "bin");
            // Prepended only once, so repeated resets don't grow PATH; programs in stubs/bin are
            // found before system ones of the same name.
            if (!path.StartsWith(bin, StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            StartCdn();
        }

        private static void StartCdn()
        {
            if (_server != null && !_server.HasExited)
                return;

            _server = Process.Start(new ProcessStartInfo("python3", "-m http.server 18765 --bind 127.0.0.1 --directory \"" + Path.Combine(Stubs, "cdn") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Both redirected streams are drained so the server never blocks on a full pipe.
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { _server.Kill(); } catch { } };
            // Polls with a TCP connect every 100 ms for up to 10 seconds; the first accepted
            // connection means the server listens.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 18765))
                        return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("the CDN stand-in did not start");
        }

        /// <summary>Lays the game client stand-in into the folder with its run bit.</summary>
        public static void LayClient(string folder)
        {
            string client = Path.Combine(folder, "NorbezaClient.exe");
            File.Copy(Path.Combine(Stubs, "client", "NorbezaClient.exe"), client, true);
            // The copy overwrites any earlier one; the run bit lets it be started on Unix.
            Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();
        }

        public static string Md5(string relative) => FileMd5(PathOf(relative));

        public static string CdnMd5(string branchFile) => FileMd5(Path.Combine(Stubs, "cdn", branchFile));

        /// <summary>
        /// Lower-case hex without dashes: bytes AB 01 give AB-01 from BitConverter, then ab01.
        /// </summary>
        private static string FileMd5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Checks every 100 ms until the deadline and once more after it, so a condition that came
        /// true during the last sleep still passes.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }

    /// <summary>
    /// The launcher run from its entry point (NorbeRen.exe), its install folder being the test
    /// output folder, in an application domain of its own or, where it must find its own exe
    /// path, in a process of its own. The WebView2 stand-in's page is played through the
    /// launcher's Console.In and Console.Out.
    /// </summary>
    internal sealed class PageSession : IDisposable
    {
        private readonly PageInput _input = new PageInput();
        private readonly PageOutput _output = new PageOutput();
        private readonly AppDomain _domain;
        private readonly Thread _uiThread;
        private readonly Process _process;

        /// <param name="fresh">Start from an empty install folder (and wait for the first update).</param>
        /// <param name="ownProcess">Run "mono NorbeRen.exe" rather than a domain of this process.</param>
        public PageSession(bool fresh = true, bool ownProcess = false)
        {
            if (fresh)
                Install.Reset();
            if (ownProcess)
            {
                _process = Process.Start(new ProcessStartInfo("mono", "NorbeRen.exe")
                {
                    WorkingDirectory = Install.Dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                // Lines arrive without their line ends, and null at end of stream, so the newline
                // is added back for PageOutput to split on.
                _process.OutputDataReceived += (s, e) => { if (e.Data != null) _output.Write(e.Data + "\n"); };
                _process.BeginOutputReadLine();
                WaitForStart(fresh);
                return;
            }

            // The launcher resolves its files from the install folder and reads the test
            // assembly's config file as its App.config.
            var setup = new AppDomainSetup { ApplicationBase = Install.Dir, ConfigurationFile = Install.PathOf("NorbeRen.Tests.dll.config") };
            _domain = AppDomain.CreateDomain("launcher", null, setup);
            Launcher = (LauncherDomain)_domain.CreateInstanceAndUnwrap(typeof(LauncherDomain).Assembly.FullName, typeof(LauncherDomain).FullName);
            // TextReader and TextWriter are MarshalByRefObject, so the launcher's console calls
            // reach this domain's objects through proxies.
            Launcher.Redirect(_input, _output);
            // ExecuteAssembly returns when the entry point does, so a finished thread means the
            // launcher has exited; Windows Forms needs an STA thread.
            _uiThread = new Thread(() => _domain.ExecuteAssembly(Install.PathOf("NorbeRen.exe"))) { IsBackground = true };
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
            WaitForStart(fresh);
        }

        private void WaitForStart(bool fresh)
        {
            // gameSettings is taken as the sign that the launcher is up; a fresh install must also
            // finish its first download.
            WaitFor("\"action\":\"gameSettings\"");
            if (fresh)
                WaitFor("\"action\":\"downloadComplete\",\"success\":true");
        }

        /// <summary>Calls into the launcher's domain (null for a process of its own).</summary>
        public LauncherDomain Launcher { get; }

        public bool Exited => _process != null ? _process.HasExited : !_uiThread.IsAlive;

        /// <summary>
        /// A mark is the count of complete lines so far; passing it on sees only later lines.
        /// </summary>
        public int Mark() => _output.Count;

        public void Send(string json)
        {
            if (_process == null)
            {
                // In a domain the line is queued for PageInput, which the WebView2 stub reads
                // through Console.In; a process gets it on standard input, flushed at once.
                _input.Add(json);
                return;
            }
            _process.StandardInput.WriteLine(json);
            _process.StandardInput.Flush();
        }

        public IEnumerable<string> LinesSince(int mark) => _output.Since(mark);

        /// <summary>The first line from <paramref name="mark"/> on that contains the text.</summary>
        public string WaitFor(string text, int mark = 0, int seconds = 30)
        {
            string line = null;
            // The lambda keeps the matching line; on failure the message lists all output since
            // the mark.
            Install.WaitUntil(() => (line = _output.Since(mark).FirstOrDefault(l => l.Contains(text))) != null, seconds);
            Assert.True(line != null, "the page never got: " + text + "\n" + string.Join("\n", _output.Since(mark)));
            return line;
        }

        /// <summary>Sends the message and waits for the first line containing the text.</summary>
        public string Ask(string json, string expected)
        {
            // Marking before sending keeps an answer to an earlier message from being taken for
            // this one.
            int mark = Mark();
            Send(json);
            return WaitFor(expected, mark);
        }

        public void Dispose()
        {
            if (!Exited)
                Send("{\"action\":\"closeLauncher\"}");
            if (_process != null)
            {
                if (!_process.WaitForExit(20000))
                    _process.Kill();
                return;
            }
            _uiThread.Join(TimeSpan.FromSeconds(20));
            // Completing the input makes the blocked ReadLine return null, ending the stub's
            // reading thread; an unload a thread refuses is ignored.
            _input.CompleteAdding();
            try
            {
                AppDomain.Unload(_domain);
            }
            catch (CannotUnloadAppDomainException)
            {
            }
        }

        private sealed class PageInput : TextReader
        {
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            public void Add(string line) => _lines.Add(line);
            public void CompleteAdding() => _lines.CompleteAdding();
            /// <summary>
            /// Blocks until a line is queued; once completed and empty, TryTake fails and null
            /// means end of input.
            /// </summary>
            public override string ReadLine() => _lines.TryTake(out string line, Timeout.Infinite) ? line : null;
            /// <summary>
            /// No lease, so the remoting proxy never expires during a long test.
            /// </summary>
            public override object InitializeLifetimeService() => null;
        }

        private sealed class PageOutput : TextWriter
        {
            private readonly List<string> _lines = new List<string>();
            private readonly StringBuilder _current = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override object InitializeLifetimeService() => null;

            public int Count { get { lock (_lines) return _lines.Count; } }

            public List<string> Since(int mark)
            {
                lock (_lines)
                    return _lines.Skip(mark).ToList();
            }

            /// <summary>
            /// Other writes such as WriteLine arrive here one character at a time; a line is stored
            /// only when its \n comes, with a trailing \r dropped.
            /// </summary>
            public override void Write(char value)
            {
                lock (_lines)
                {
                    if (value == '\n')
                    {
                        _lines.Add(_current.ToString().TrimEnd('\r'));
                        _current.Clear();
                    }
                    else
                    {
                        _current.Append(value);
                    }
                }
            }

            public override void Write(string value)
            {
                foreach (char c in value ?? "")
                    Write(c);
            }
        }
    }

    /// <summary>
    /// Lives in the launcher's application domain: redirects its console and reaches its forms.
    /// </summary>
    public sealed class LauncherDomain : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        public void Redirect(TextReader input, TextWriter output)
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }

        public bool MainVisible => Globals.pForm != null && Globals.pForm.Visible;

        public bool TrayIconVisible => Tray.NotifyIcon.Visible;

        /// <summary>
        /// Runs on the UI thread and returns after the click; Single throws unless exactly one item
        /// has that text.
        /// </summary>
        public void ClickTrayMenu(string text)
        {
            Globals.pForm.Invoke(new Action(() =>
                Tray.NotifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick()));
        }

        /// <summary>Closes the open form of that title, as its close box does; false while none is open.</summary>
        public bool CloseForm(string title)
        {
            return (bool)Globals.pForm.Invoke(new Func<bool>(() =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
                form?.Close();
                return form != null;
            }));
        }

        /// <summary>Reports an exception that nothing caught on the UI thread, as the message loop does.</summary>
        public void RaiseUnhandledUiException(string message)
        {
            // OnThreadException hands the exception to the launcher's ThreadException handler, as
            // an uncaught UI exception would reach it.
            Globals.pForm.Invoke(new Action(() => Application.OnThreadException(new InvalidOperationException(message))));
        }

        /// <summary>
        /// Reads Main's private _systemTrayManager field by reflection, so renaming that field
        /// breaks the tray helpers.
        /// </summary>
        private static NORBEZA.Omega.Managers.SystemTrayManager Tray =>
            (NORBEZA.Omega.Managers.SystemTrayManager)typeof(Main)
                .GetField("_systemTrayManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Globals.pForm);
    }
}
