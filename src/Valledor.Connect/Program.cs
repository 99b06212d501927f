using System.Diagnostics;
using System.Reflection;
using Valledor.Connect.Core;

namespace Valledor.Connect;

internal static class Program
{
    /// <summary>The folder of the configuration and the session journals; the recovery task uses the same names.</summary>
    internal static string StateDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorriLin", "GEO5Connect");

    /// <summary>The system's hosts file; /etc/hosts where there is no Windows system folder.</summary>
    internal static string HostsPath { get; } = Environment.SystemDirectory.Length == 0
        ? "/etc/hosts"
        : Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// Exit codes: 0 done; 1 failed; 2 an unknown argument; --check-hosts-silent exits with the
    /// HostsAccessStatus value.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        StartupMode? mode = args.Length == 0 ? StartupMode.Application : args[0] switch
        {
            "--recover" => StartupMode.Recover,
            "--recover-silent" => StartupMode.RecoverSilent,
            "--watchdog" => StartupMode.Watchdog,
            "--check-hosts-silent" => StartupMode.CheckHostsSilent,
            "--register-recovery-task" => StartupMode.RegisterRecoveryTask,
            "--unregister-recovery-task" => StartupMode.UnregisterRecoveryTask,
            _ => null
        };
        switch (mode)
        {
            case StartupMode.Application:
                return RunApplication();
            case StartupMode.Recover:
            case StartupMode.RecoverSilent:
                var failure = Recover(null);
                if (mode == StartupMode.Recover)
                    MessageBox.Show(failure?.Message ?? "Настройки сети VALLEDOR восстановлены.", "VALLEDOR — Восстановление",
                        MessageBoxButtons.OK, failure is null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                return failure is null ? 0 : 1;
            case StartupMode.Watchdog when args.Length == 3 && int.TryParse(args[1], out var processId):
                return Watch(processId, args[2]);
            case StartupMode.CheckHostsSilent:
                return (int)new HostsFileManager(HostsPath, StateDirectory).CheckAccess().Status;
            case StartupMode.RegisterRecoveryTask:
            case StartupMode.UnregisterRecoveryTask:
                try
                {
                    if (mode == StartupMode.RegisterRecoveryTask) WindowsRecoveryTask.Register();
                    else WindowsRecoveryTask.Unregister();
                    return 0;
                }
                catch (Exception error) when (error is IOException or PlatformNotSupportedException)
                {
                    Console.Error.WriteLine(error.Message);
                    return 1;
                }
            default:
                Console.Error.WriteLine("[VALLEDOR-ARGUMENTS] Неизвестные параметры запуска: " + string.Join(" ", args));
                return 2;
        }
    }

    private static int RunApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var configurationPath = Path.Combine(StateDirectory, "configuration.json");
        try
        {
            // Without a configuration file the universal profile is used; a read-only file is
            // managed by an administrator, so neither opens the settings dialog.
            var universalAccess = !File.Exists(configurationPath);
            var configuration = universalAccess ? UniversalAccessProfile.Configuration : ClientConfiguration.Load(configurationPath);
            var managedAccess = !universalAccess && (File.GetAttributes(configurationPath) & FileAttributes.ReadOnly) != 0;
            var hosts = new HostsFileManager(HostsPath, StateDirectory);
            StartWatchdog(hosts.OwnershipId);
            Application.Run(new MainForm(configuration, configurationPath, hosts, universalAccess, managedAccess));
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(error.Message, "VALLEDOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// A second process of this program that restores the hosts file and the NRPT rules of this
    /// session once this process ends, however it ends.
    /// </summary>
    private static void StartWatchdog(string ownerId)
    {
        // The entry assembly is the .exe on net48 (Mono runs it as given) and the .dll beside the
        // .exe apphost on net10.0.
        var executable = Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, ".exe");
        using var _ = Process.Start(new ProcessStartInfo(executable, $"--watchdog {Environment.ProcessId} {ownerId}")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static int Watch(int processId, string ownerId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Polled rather than waited for: Mono's wait returns at once for a process it did not
            // start.
            while (!process.HasExited) Thread.Sleep(1000);
        }
        catch (ArgumentException)
        {
            // The process has already ended.
        }
        return Recover(ownerId) is null ? 0 : 1;
    }

    /// <summary>Both routings' recovery, for the given owner or for any; the first failure is returned.</summary>
    private static Exception? Recover(string? ownerId)
    {
        try
        {
            Task.Run(async () =>
            {
                await new HostsFileManager(HostsPath, StateDirectory).RecoverAsync(ownerId);
                await new ScopedNrptRouting(StateDirectory).RecoverAsync(ownerId);
            }).GetAwaiter().GetResult();
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            return error;
        }
    }
}
