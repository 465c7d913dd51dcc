using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using _cyneTia;

// The tests share the test HOME (registry, desktop, local app data) and the settings file beside
// the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyneTia.Tests;

internal static class TestSupport
{
    public static string DataPath(params string[] parts) =>
        Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "Data" }.Concat(parts).ToArray());

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cyneTiaTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A product package folder: the product exe and a manifest naming the version.
    /// </summary>
    public static string MakePackageFolder(string version, params string[] extraFiles)
    {
        string dir = NewTempDir();
        File.WriteAllText(Path.Combine(dir, "valtaLinSoftware.exe"), "product " + version);
        File.WriteAllText(Path.Combine(dir, "version_manifest.json"), $"{{\"version\": \"{version}\", \"files\": []}}");
        foreach (string file in extraFiles)
            File.WriteAllText(Path.Combine(dir, file), file);
        return dir;
    }

    /// <summary>
    /// Zips a folder as a package, wrapped in one root folder as published packages are.
    /// </summary>
    public static string ZipFolder(string folder, string zipName)
    {
        string zipPath = Path.Combine(NewTempDir(), zipName);
        ZipFile.CreateFromDirectory(folder, zipPath, CompressionLevel.Fastest, includeBaseDirectory: true);
        return zipPath;
    }

    public static ConfigManager FreshConfig()
    {
        DeleteConfig();
        return new ConfigManager();
    }

    public static void DeleteConfig() =>
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "software_manager_config.json"));

    // One thread of the test run plays the program's UI thread: every test that opens a form or
    // a message box runs there, so awaited work comes back to its message loop as in the program.
    private static readonly Lazy<Control> UiThread = new Lazy<Control>(() =>
    {
        Control invoker = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            invoker = new Control();
            invoker.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return invoker;
    });

    /// <summary>
    /// Runs work on the UI thread and waits for it, and for the task it returns, if any.
    /// </summary>
    public static T OnUiThread<T>(Func<T> work)
    {
        T result = (T)UiThread.Value.Invoke(work);
        (result as Task)?.Wait();
        return result;
    }

    /// <summary>
    /// Answers message boxes and dialogs that open on the UI thread as a user would, with a button
    /// named in buttonTexts, and records their texts.
    /// </summary>
    public sealed class MessageBoxAnswerer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 200 };
        public List<string> Texts { get; } = new List<string>();

        public MessageBoxAnswerer(params string[] buttonTexts)
        {
            _timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Texts.Add(string.Join(" | ", AllControls(form).OfType<Label>().Select(l => l.Text).Prepend(form.Text)));
                    AllControls(form).OfType<Button>()
                        .FirstOrDefault(b => b.Visible && b.Enabled && buttonTexts.Contains(b.Text.Replace("&", "")))?.PerformClick();
                }
            };
            _timer.Start();
        }

        private static IEnumerable<Control> AllControls(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => AllControls(c).Prepend(c));

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// A small HTTP server on 127.0.0.1 that serves the given files by name.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public string BaseUrl { get; }

        public LocalHttpServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Add(string name, string text) => Files[name] = Encoding.UTF8.GetBytes(text);

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
