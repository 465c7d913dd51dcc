using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace _cyneTia;

/// <summary>
/// The options the Software Manager is started with.
/// </summary>
public class CommandLineOptions
{
    /// <summary>
    /// The installed cyneTia.exe that a self-update replaces ("--update-from").
    /// </summary>
    public string UpdateFrom { get; set; }

    /// <summary>
    /// The process of the old manager, waited for before its exe is replaced ("--wait-for-pid").
    /// </summary>
    public int? WaitForPid { get; set; }

    public string ContinueInstall { get; set; }
    public string InstallPath { get; set; }
    public bool Offline { get; set; }
    public string UpdateUrl { get; set; }
    public bool AutoUpdate { get; set; }
    public bool LaunchAfterUpdate { get; set; }

    /// <summary>
    /// Every argument that is not an option, e.g. a package path given by position.
    /// </summary>
    public List<string> UnknownArgs { get; } = new List<string>();

    public bool HasUpdateParameters => !string.IsNullOrEmpty(UpdateUrl);

    public static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Options with a value take the next argument, when there is one.
            string Value() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i].ToLowerInvariant())
            {
                case "--update-from": options.UpdateFrom = Value(); break;
                case "--wait-for-pid": options.WaitForPid = int.TryParse(Value(), out int pid) ? pid : null; break;
                case "--continue-install": options.ContinueInstall = Value(); break;
                case "--install-path": options.InstallPath = Value(); break;
                case "--offline": options.Offline = true; break;
                case "--update-url": options.UpdateUrl = Value(); break;
                case "--auto-update": options.AutoUpdate = true; break;
                case "--launch-after-update": options.LaunchAfterUpdate = true; break;
                default: options.UnknownArgs.Add(args[i]); break;
            }
        }
        return options;
    }

    /// <summary>
    /// Quotes an option's value for a command line. Backslashes at its end are doubled, so that
    /// a folder such as "C:\apps\" does not escape the closing quote.
    /// </summary>
    public static string Quote(string value) => "\"" + Regex.Replace(value, @"(\\+)$", "$1$1") + "\"";
}

internal static class Program
{
    public static CommandLineOptions Options { get; private set; }

    /// <summary>
    /// The folder the Software Manager is meant to run from.
    /// </summary>
    public static string ProperInstallPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cyneTia");

    [STAThread]
    private static void Main(string[] args)
    {
        Options = CommandLineOptions.Parse(args);

        // Second half of a self-update: this is the new manager, started from a temp folder by
        // Form1.PerformSmSelfUpdate. It replaces the installed manager and starts it again, so the
        // update resumes beside that manager's own settings. The temp copy is only a bridge: the
        // installed manager is started even when the replace failed, and no window opens here.
        if (!string.IsNullOrEmpty(Options.UpdateFrom))
        {
            // Only cyneTia.exe was copied to the temp folder; its libraries stay beside the
            // installed copy.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string library = Path.Combine(Path.GetDirectoryName(Options.UpdateFrom) ?? "", new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(library) ? Assembly.LoadFrom(library) : null;
            };

            ReplaceOldExecutable(Options.UpdateFrom, Options.WaitForPid);
            try
            {
                Process.Start(new ProcessStartInfo(Options.UpdateFrom, BuildResumeArguments(Options)) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not start the Software Manager: {ex.Message}");
                MessageBox.Show($"Could not start the Software Manager ({Options.UpdateFrom}): {ex.Message}\n\n" +
                                "The update was not applied.", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1(args));
    }

    /// <summary>
    /// Waits for the old manager's process to end, then copies this exe over the old one.
    /// </summary>
    /// <returns>False when the wait or the copy failed; the reason is written to the console.</returns>
    internal static bool ReplaceOldExecutable(string oldExePath, int? waitForPid)
    {
        try
        {
            // Polled, since Mono cannot wait for a process that it did not start.
            DateTime deadline = DateTime.Now.AddMinutes(1);
            while (waitForPid.HasValue && IsRunning(waitForPid.Value))
            {
                if (DateTime.Now > deadline)
                {
                    Console.WriteLine($"The old Software Manager (pid {waitForPid}) did not exit.");
                    return false;
                }
                Thread.Sleep(250);
            }

            // Under Mono MainModule is the mono binary; ExecutablePath is this program's exe.
            File.Copy(Application.ExecutablePath, oldExePath, true);
            Console.WriteLine($"Software Manager updated: {oldExePath}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Software Manager self-update failed: {ex.Message}");
            return false;
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid).Dispose();
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The options the installed manager resumes the update with.
    /// </summary>
    private static string BuildResumeArguments(CommandLineOptions options)
    {
        var args = new List<string>();
        if (!string.IsNullOrEmpty(options.ContinueInstall))
            args.Add($"--continue-install {CommandLineOptions.Quote(options.ContinueInstall)}");
        if (!string.IsNullOrEmpty(options.InstallPath))
            args.Add($"--install-path {CommandLineOptions.Quote(options.InstallPath)}");
        if (options.Offline)
            args.Add("--offline");
        return string.Join(" ", args);
    }
}
