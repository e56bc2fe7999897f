/*
 * Drives SetupWindow on Avalonia's headless platform. The tests check the window's first state and
 * the upgrade lead text, which is switched through the static Program.Upgrade. They also cover the
 * declined request after a button click and the progress watcher. The watcher is reached through
 * reflection on private members and is fed by writing the shared progress file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BravoTro.Setup.Tests.TestApp))]
// Окно и установщик делят файл хода во временной папке
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoTro.Setup.Tests;

public class TestApp
{
    /// <summary>
    /// Avalonia headless finds this static method through the AvaloniaTestApplication attribute and
    /// runs the real App on the headless backend.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class WindowTests
{
    [AvaloniaFact]
    public void AppOpensTheSetupWindow()
    {
        // A lifetime built by hand lets the test call OnFrameworkInitializationCompleted and see
        // which window App assigns.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<SetupWindow>(lifetime.MainWindow);
        window.Show();
        Assert.StartsWith("Один файл ставит программу", window.Lead.Text);
        Assert.True(window.DesktopBox.IsChecked);
        Assert.Equal("Установить", window.InstallButton.Content);
        Assert.True(window.RemoveButton.IsVisible);
    }

    [AvaloniaFact]
    public void UpgradeShowsTheUpgradeLead()
    {
        // Upgrade is static, so it is set with a null target, and the finally block resets it so
        // later tests get the default lead.
        var upgrade = typeof(Program).GetProperty(nameof(Program.Upgrade))!;
        upgrade.SetValue(null, true);
        try
        {
            Assert.StartsWith("Новая версия уже скачана", new SetupWindow().Lead.Text);
        }
        finally
        {
            upgrade.SetValue(null, false);
        }
    }

    [AvaloniaTheory]
    [InlineData("InstallButton")]
    [InlineData("RemoveButton")]
    public void ClickOffWindowsEndsInTheDeclinedRequest(string button)
    {
        var window = new SetupWindow();
        window.Show();
        // Raising ClickEvent runs the button's click handler as a real click would.
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Off Windows the request cannot be confirmed, so the window reports it as declined, stops
        // the indeterminate bar and enables every control again.
        Assert.StartsWith("Запрос Windows не подтвердили", window.Status.Text);
        Assert.False(window.Bar.IsIndeterminate);
        Assert.True(window.InstallButton.IsEnabled && window.RemoveButton.IsEnabled && window.DesktopBox.IsEnabled);
    }

    // Окно с правами ведёт ход в файле; это окно читает его, пока не прочтёт 1 или -2
    private static Task Watch(SetupWindow window, string progress)
    {
        typeof(SetupWindow).GetField("_progressAfter", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, DateTime.UtcNow);
        // A leftover error file from an earlier run is deleted before the watch starts.
        File.Delete(Path.Combine(Path.GetTempPath(), "BravoTro-Setup-error.txt"));
        File.WriteAllText(Installer.ProgressPath, progress);
        window.Show();
        // WatchElevated is private, so it is invoked through reflection, and its Task is returned
        // for the test to await.
        return (Task)typeof(SetupWindow).GetMethod("WatchElevated", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, null)!;
    }

    [AvaloniaFact]
    public async Task WatcherShowsPercentAndStopsAtTheEnd()
    {
        var window = new SetupWindow();
        // The status is already set when Watch returns, so the file is read once before the
        // watcher first yields; 0.437 rounds to 44%.
        var watch = Watch(window, "0.437\nРаспаковываем файлы программы");
        Assert.Equal("Распаковываем файлы программы — 44%", window.Status.Text);
        // Half a second later the watch is still running, because 0.437 is neither 1 nor -2.
        await Task.Delay(500);
        Assert.False(watch.IsCompleted);

        // Writing 1 ends the watch. The log then holds each caption seen, one per line, and the
        // install button becomes a close button.
        File.WriteAllText(Installer.ProgressPath, "1\nГотово");
        await watch.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Закрыть", window.InstallButton.Content);
        Assert.Equal("Распаковываем файлы программы\nГотово\n", window.Log.Text);
    }

    [AvaloniaFact]
    public async Task WatcherStopsWithTheReason()
    {
        var window = new SetupWindow();
        // -2 ends the watch with the second line as the reason, keeps the install caption and
        // enables both buttons again for another try.
        await Watch(window, "-2\nНет места на диске").WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Установка остановилась. Нет места на диске", window.Status.Text);
        Assert.Equal("Установить", window.InstallButton.Content);
        Assert.True(window.InstallButton.IsEnabled && window.RemoveButton.IsEnabled);
    }
}
