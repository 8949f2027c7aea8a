/*
 * Console entry point that parses arguments into MaintenanceOptions and sends Uninstall to
 * UninstallEngine; Install and Update both go to InstallEngine, which differs only in its
 * messages. Progress is printed to standard output. Exit codes: 2 for bad arguments, printed with
 * the usage text, 1 for any failure during the operation, and 0 for success.
 */
namespace Clementine.Maintenance;

internal static class Program
{
    private const string Usage =
        "Использование: Clementine.Maintenance.exe install|update|uninstall [--dir <папка>] [--setup <папка>] " +
        "[--desktop-shortcut] [--remove-app-data] [--launch]";

    public static int Main(string[] args)
    {
        MaintenanceOptions options;
        try
        {
            options = ParseArguments(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            // Only argument errors reach this branch; faults during the operation return 1 below.
            return 2;
        }

        var progress = new ConsoleProgress();
        try
        {
            if (options.Action == MaintenanceAction.Uninstall)
            {
                UninstallEngine.Uninstall(options, progress);
            }
            else
            {
                InstallEngine.Install(options, progress);
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    internal static MaintenanceOptions ParseArguments(string[] args)
    {
        MaintenanceAction? action = null;
        var installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Clementine");
        // Defaults to this executable's own folder, so a copy run from an unpacked setup folder
        // installs that folder's contents.
        var setupPath = AppContext.BaseDirectory;
        bool desktopShortcut = false, removeAppData = false, launch = false;

        for (var i = 0; i < args.Length; i++)
        {
            // Matching ignores case, but path values taken with args[++i] keep their original
            // case.
            switch (args[i].ToLowerInvariant())
            {
                // A second action word fails its guard and falls through to default, so "install
                // update" throws.
                case "install" when action is null: action = MaintenanceAction.Install; break;
                case "update" when action is null: action = MaintenanceAction.Update; break;
                case "uninstall" when action is null: action = MaintenanceAction.Uninstall; break;
                // A trailing --dir or --setup with no value also falls to default and is reported
                // as an invalid argument.
                case "--dir" when i + 1 < args.Length: installDirectory = args[++i]; break;
                case "--setup" when i + 1 < args.Length: setupPath = args[++i]; break;
                case "--desktop-shortcut": desktopShortcut = true; break;
                case "--remove-app-data": removeAppData = true; break;
                case "--launch": launch = true; break;
                default: throw new ArgumentException("Неверный аргумент: " + args[i]);
            }
        }

        return new MaintenanceOptions(
            action ?? throw new ArgumentException("Не указано действие: install, update или uninstall."),
            installDirectory,
            setupPath,
            desktopShortcut,
            removeAppData,
            launch);
    }

    private sealed class ConsoleProgress : IProgress<InstallProgress>, IProgress<UninstallProgress>
    {
        /// <summary>
        /// The percent is right-aligned in three characters, so 5 prints as "  5%".
        /// </summary>
        public void Report(InstallProgress value) => Console.WriteLine($"{value.Percent,3}% {value.Message}");

        public void Report(UninstallProgress value) => Console.WriteLine($"{value.Percent,3}% {value.Message}");
    }
}
