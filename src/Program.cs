/*
 * Entry point of a setup program: it reads command-line switches into static flags, then either
 * runs install or uninstall work without a window or starts the Avalonia desktop UI. The
 * windowless path runs only with `--run-install` or `--uninstall`, requires administrator rights,
 * and reports each outcome through `Installer.WriteProgress`, passing -2 with failure messages and
 * 1 with the final message. Exceptions that escape either path go to `Report`.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BravoTro.Setup;

internal static class Program
{
    public static bool Uninstall { get; private set; }
    public static bool Upgrade { get; private set; }
    public static bool DesktopShortcut { get; private set; } = true;
    // Уже с правами администратора вторым запуском — без окна, только настройка
    public static bool RunInstall { get; private set; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string title, uint type);

    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);

        try
        {
            Uninstall = args.Any(arg => arg == "--uninstall" || arg == "/uninstall");
            // Either `--upgrade` or `/VERYSILENT` sets this flag.
            Upgrade = args.Any(arg => arg == "--upgrade" || arg == "/VERYSILENT");
            RunInstall = args.Any(arg => arg == "--run-install");
            // Defaults to true; only `--no-desktop` turns the shortcut off.
            DesktopShortcut = !args.Any(arg => arg == "--no-desktop");
            // Uninstall alone also takes this windowless path; if both switches are given, removal
            // wins because `RunElevatedWork` checks `Uninstall` first.
            if (RunInstall || Uninstall)
            {
                RunElevatedWork();
                return;
            }

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>Работа, которую делает процесс с правами администратора.</summary>
    private static void RunElevatedWork()
    {
        // A run without elevation writes one failure message and returns without installing or
        // removing anything.
        if (!IsElevated())
        {
            Installer.WriteProgress("Windows не дала права администратора. Нажмите «Установить» и подтвердите запрос.", -2);
            return;
        }

        try
        {
            if (Uninstall)
            {
                // Each removal line is forwarded with -1, leaving the success value 1 for the
                // closing message.
                Installer.Remove(line => Installer.WriteProgress(line, -1));
                Installer.WriteProgress("Программа удалена. Окно можно закрыть.", 1);
                return;
            }

            Installer.Install(Installer.WriteProgress, DesktopShortcut);
            Installer.LaunchApp();
            Installer.WriteProgress("Готово. Значок программы у часов. Окно можно закрыть.", 1);
        }
        catch (Exception ex)
        {
            Installer.WriteProgress(ex.Message, -2);
        }
    }

    internal static bool IsElevated()
    {
        // Off Windows the process never counts as elevated, so `RunElevatedWork` refuses there.
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            // Any failure while querying the identity is treated as not elevated.
            return false;
        }
    }

    /// Сбой без окна (когда установка «тихая») — получится отчётом, а не исчезновением
    internal static void Report(Exception? ex)
    {
        var message = ex?.Message ?? "Установщик закрылся до окна.";

        try
        {
            var file = Path.Combine(Path.GetTempPath(), "BravoTro-Setup-error.txt");
            // The file gets the full exception text including the stack trace, while the dialog
            // shows only the message; a failed write is ignored so the dialog still appears.
            File.WriteAllText(file, ex?.ToString() ?? message);
        }
        catch (Exception)
        {
        }

        if (OperatingSystem.IsWindows())
            MessageBox(0, message, "Установщик Мой контракт", 0x10);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
