/*
 * Installs and removes the client from an app.zip resource embedded in this assembly. Install and
 * Remove both begin by killing running BravoTro processes. Install then extracts the archive over
 * InstallDir and, on Windows, recreates or drops the desktop shortcut. Remove deletes the shortcut
 * and the whole folder. Install reports progress through a caller callback with the fractions 0,
 * 0.2 and 0.9. WriteProgress hands a line and a fraction on to SetupWindow, and InstallDir can be
 * reassigned to redirect every derived path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace BravoTro.Setup;

/// <summary>Ставит и удаляет клиент из файлов, которые несёт установщик (ресурс app.zip).</summary>
internal static class Installer
{
    // Тест может направить установку во временную папку.
    public static string InstallDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BravoTro");

    /// <summary>
    /// Path.GetTempPath follows TMPDIR on Unix, so a child process given its own TMPDIR gets its
    /// own progress file.
    /// </summary>
    public static string ProgressPath => Path.Combine(Path.GetTempPath(), "BravoTro-Setup-progress.txt");

    /// <summary>
    /// Built from InstallDir on each read, so reassigning InstallDir also moves the launch target
    /// and the shortcut target.
    /// </summary>
    private static string AppPath => Path.Combine(InstallDir, "BravoTro.exe");

    private static string Shortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Мой контракт.lnk");

    /// <summary>
    /// The argument order is swapped here because SetupWindow.WriteProgress takes the fraction
    /// first.
    /// </summary>
    public static void WriteProgress(string line, double fraction) => SetupWindow.WriteProgress(fraction, line);

    public static void Install(Action<string, double> report, bool desktop)
    {
        // Доли меньше 1: единицу пишет вызывающий последней строкой.
        report("Закрываем запущенную программу", 0);
        StopApp();

        report("Распаковываем файлы программы", 0.2);
        using (var zip = typeof(Installer).Assembly.GetManifestResourceStream("app.zip")!)
            ZipFile.ExtractToDirectory(zip, InstallDir, overwriteFiles: true);

        report(desktop ? "Значок на рабочем столе" : "Без значка на рабочем столе", 0.9);
        if (OperatingSystem.IsWindows())
        {
            // File.Delete does nothing when the file is absent, so any old shortcut is cleared
            // first and an unchecked box leaves no icon.
            File.Delete(Shortcut);
            if (desktop)
            {
                // WScript.Shell is a COM object bound late through dynamic, so the shortcut
                // members are resolved at run time.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                var link = shell.CreateShortcut(Shortcut);
                link.TargetPath = AppPath;
                link.WorkingDirectory = InstallDir;
                link.Save();
            }
        }
    }

    public static void Remove(Action<string> report)
    {
        report("Закрываем запущенную программу");
        StopApp();

        report("Убираем значок с рабочего стола");
        if (OperatingSystem.IsWindows()) File.Delete(Shortcut);

        report("Удаляем файлы программы");
        // The recursive delete removes everything under InstallDir, not only the files that came
        // from the archive.
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, recursive: true);
    }

    /// <summary>
    /// The returned Process is disposed at once and never waited on.
    /// </summary>
    public static void LaunchApp() =>
        Process.Start(new ProcessStartInfo(AppPath) { UseShellExecute = true, WorkingDirectory = InstallDir })?.Dispose();

    // Обновление запускают из работающего клиента: ждём, пока он закроется.
    private static void StopApp()
    {
        // Each process is killed and then awaited, so its files are released before extraction or
        // deletion.
        foreach (var process in Process.GetProcessesByName("BravoTro"))
        {
            using (process)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
