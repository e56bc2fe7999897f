using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace BravoTro.Setup;

public partial class SetupWindow : Window
{
    private bool _running;

    private bool _finished;

    private bool _refused;

    private DateTime _progressAfter;

    private string _step = "";

    public SetupWindow()
    {
        InitializeComponent();
        // This runs for every startup mode. It is subscribed before the mode-specific Opened
        // handlers, so the window is restored before the work starts.
        Opened += delegate
        {
            // После запроса прав окно возвращается на рабочий стол: в свёрнутом
            // состоянии пользователь его не видел и думал, что установка зависла.
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
        };

        if (Program.Uninstall)
        {
            Lead.Text = "Удаление программы с этого компьютера.";
            InstallButton.IsVisible = false;
            DesktopBox.IsVisible = false;
            Opened += async delegate { await RunAsync(install: false); };
            return;
        }

        if (Program.RunInstall)
        {
            DesktopBox.IsChecked = Program.DesktopShortcut;
            Lead.Text = "Идёт установка. Это окно остаётся на панели задач.";
            Opened += async delegate { await RunAsync(install: true); };
            return;
        }

        if (Program.Upgrade)
        {
            Lead.Text = "Новая версия уже скачана. Окно остаётся открытым. "
                      + "Отметьте значок на рабочем столе и нажмите «Установить». "
                      + "Ход установки будет виден здесь, затем программа откроется снова.";
        }
    }

    /// <summary>
    /// Запускает этот же установщик от имени администратора с параметром установки
    /// или удаления. Своё окно не закрывается: дальше оно читает ход из файла.
    /// </summary>
    private bool Elevate(bool install)
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(self)) { Status.Text = "Не найден файл установщика."; return false; }

        // The checkbox choice is passed to the elevated copy as an argument, because it can't read
        // this window's state.
        var args = install
            ? "--run-install " + (DesktopBox.IsChecked == true ? "--desktop" : "--no-desktop")
            : "--uninstall";

        Status.Text = "Окно одно. Подтвердите запрос Windows, полоска пойдёт здесь.";
        Bar.IsIndeterminate = true;

        try
        {
            // The start time is set before the old files are deleted. Both checks in the watcher
            // compare file times with this moment, so only files from this attempt are read.
            _progressAfter = DateTime.UtcNow;
            // Старый файл хода с прошлой установки не должен сразу показать 100%.
            try
            {
                File.Delete(Installer.ProgressPath);
                File.Delete(Path.Combine(Path.GetTempPath(), "BravoTro-Setup-error.txt"));
            }
            catch (Exception) { }

            var psi = new ProcessStartInfo
            {
                FileName = self,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
            };
            // With UseShellExecute and the runas verb, Windows shows its elevation prompt.
            // Declining it raises Win32Exception, which is handled below.
            var started = Process.Start(psi);
            if (started == null)
            {
                Status.Text = "Окно установки не открылось. Нажмите «Установить» ещё раз.";
                Bar.IsIndeterminate = false;
                return false;
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Запрос Windows отклонён: своё окно не закрываем.
            Status.Text = "Запрос Windows не подтвердили. Нажмите «Установить» ещё раз. Окно на месте.";
            Bar.IsIndeterminate = false;
            return false;
        }
    }

    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        // Once the run is finished, the install button has become Close.
        if (_finished) { Close(); return; }
        await RunAsync(install: true);
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        await RunAsync(install: false);
    }

    private async Task RunAsync(bool install)
    {
        // This guard stops a second click, or the Opened handler, from starting another run while
        // one is already going on.
        if (_running) return;
        _running = true;
        InstallButton.IsEnabled = false;
        RemoveButton.IsEnabled = false;
        DesktopBox.IsEnabled = false;

        if (!Program.IsElevated())
        {
            // Запущены с параметром, но без прав администратора: Windows их не дала.
            // Один раз: следующее нажатие уже запрашивает права.
            if ((Program.RunInstall || Program.Uninstall) && !_refused)
            {
                _refused = true;
                Status.Text = "Windows не дала права. Нажмите «Установить» ещё раз и подтвердите запрос.";
                Bar.IsIndeterminate = false;
                _running = false;
                InstallButton.IsEnabled = true;
                RemoveButton.IsEnabled = true;
                DesktopBox.IsEnabled = true;
                return;
            }

            if (!Elevate(install))
            {
                _running = false;
                InstallButton.IsEnabled = true;
                RemoveButton.IsEnabled = true;
                DesktopBox.IsEnabled = true;
                return;
            }

            // Окно не закрываем: в нём же виден ход установки.
            await WatchElevated();
            return;
        }

        // While the local run is going, the window stays on top; this is turned off again when it
        // finishes.
        Topmost = true;
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        Status.Text = install ? "Идёт установка" : "Идёт удаление";

        bool desktop = DesktopBox.IsChecked == true;

        try
        {
            await Task.Run(() =>
            {
                if (install)
                    Installer.Install(Report, desktop);
                else
                    Installer.Remove(line => Report(line, -1));
            });

            Bar.IsIndeterminate = false;
            Bar.Value = 100;
            Status.Text = install
                ? "Готово. Значок программы у часов. Окно можно закрыть."
                : "Программа удалена. Окно можно закрыть.";

            // Установленная программа сразу открывается в той же Windows-сессии.
            if (install && !Program.Uninstall)
                Installer.LaunchApp();
            _finished = true;
            Topmost = false;
            InstallButton.Content = "Закрыть";
            InstallButton.IsEnabled = true;
            // Value 1 tells a watching window that the run has finished, and it then switches the
            // button to Close.
            WriteProgress(1, Status.Text);
        }
        catch (Exception ex)
        {
            _running = false;
            Bar.IsIndeterminate = false;
            Topmost = true;
            Status.Text = "Установка остановилась. " + ex.Message;
            Log.Text += ex.Message + "\n";
            // Value -2 is the stop marker. The watcher reads any value at or below -1.5 as a
            // failure and takes this message as the reason.
            WriteProgress(-2, ex.Message);
            InstallButton.IsEnabled = true;
            RemoveButton.IsEnabled = true;
            DesktopBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Следит за установкой, которую ведёт копия установщика с правами администратора:
    /// она пишет доли и подписи шагов в файл, а это окно их регулярно читает.
    /// </summary>
    private async Task WatchElevated()
    {
        _running = true;
        InstallButton.IsEnabled = false;
        RemoveButton.IsEnabled = false;
        DesktopBox.IsEnabled = false;
        Topmost = true;
        Bar.IsIndeterminate = true;
        Status.Text = "Идёт установка. Окно одно, полоска сейчас пойдёт.";

        var started = DateTime.UtcNow;
        // Polling stops after 20 minutes without a final or error entry, and the buttons come back
        // so the user can try again.
        while ((DateTime.UtcNow - started).TotalMinutes < 20)
        {
            // Окно установки закрылось до 100 процентов: на экране не оставляем
            // пустую полоску, а пишем понятный результат этой же установки.
            var error = Path.Combine(Path.GetTempPath(), "BravoTro-Setup-error.txt");
            // The error file counts only if it was written during this attempt, with the same
            // one-second slack as the progress file, so an old error never stops a new install.
            if (File.Exists(error) && File.GetLastWriteTimeUtc(error) >= _progressAfter.AddSeconds(-1))
            {
                string text;
                try { text = File.ReadAllText(error).Trim(); } catch (Exception) { text = "Установщик закрылся."; }
                Bar.IsIndeterminate = false;
                Status.Text = "Установка остановилась. Окно на месте. " + text;
                _running = false;
                InstallButton.IsEnabled = true;
                RemoveButton.IsEnabled = true;
                DesktopBox.IsEnabled = true;
                return;
            }

            if (ReadProgress(out var fraction, out var line))
            {
                // The elevated copy writes -2 when it stops with an error, and -1 for a step
                // without a fraction. Comparing with -1.5 keeps the two apart, even though the
                // number is parsed from text.
                if (fraction <= -1.5)
                {
                    // Стоп со своей причиной: не ждём до конца с пустой полоской,
                    // а сразу пишем суть.
                    Bar.IsIndeterminate = false;
                    Status.Text = "Установка остановилась. " + line;
                    Log.Text += line + "\n";
                    _running = false;
                    InstallButton.IsEnabled = true;
                    RemoveButton.IsEnabled = true;
                    DesktopBox.IsEnabled = true;
                    return;
                }

                // Here the value is -1, a step without a share. The log gets the step only when
                // the caption changes, so repeated reads every 400 ms don't fill it with the same
                // line.
                if (fraction < 0)
                {
                    // Шаг без доли: полоска крутится, подпись меняется.
                    Bar.IsIndeterminate = true;
                    if (!string.Equals(Status.Text, line, StringComparison.Ordinal))
                    {
                        Status.Text = line;
                        Log.Text += line + "\n";
                    }
                    await Task.Delay(400);
                    continue;
                }

                // Доля от установщика показывается в процентах.
                Bar.IsIndeterminate = false;
                // The fraction is shown as a percentage clamped to 0..100. For example, 0.437
                // shows 44% and 1.2 shows 100%, so an out-of-range value never reaches the bar.
                var pct = Math.Clamp(fraction * 100, 0, 100);
                Bar.Value = pct;
                Remember(line);
                Status.Text = line + " — " + (int)Math.Round(pct) + "%";

                if (fraction >= 1)
                {
                    _finished = true;
                    _running = false;
                    Topmost = false;
                    InstallButton.Content = "Закрыть";
                    InstallButton.IsEnabled = true;   // Вернуться и закрыть окно
                    return;
                }
            }

            await Task.Delay(400);
        }

        _running = false;
        Bar.IsIndeterminate = false;
        Status.Text = "Установка не ответила. Окно на месте, нажмите «Установить» ещё раз.";
        InstallButton.IsEnabled = true;
        RemoveButton.IsEnabled = true;
        DesktopBox.IsEnabled = true;
    }

    private bool ReadProgress(out double fraction, out string line)
    {
        fraction = 0;
        line = "";
        try
        {
            using var stream = new FileStream(Installer.ProgressPath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A progress file written more than a second before this attempt started belongs to an
            // earlier run and is ignored; the one-second slack allows for coarse file timestamps.
            if (File.GetLastWriteTimeUtc(Installer.ProgressPath) < _progressAfter.AddSeconds(-1))
                return false;
            using var reader = new StreamReader(stream);
            var first = reader.ReadLine();
            var second = reader.ReadLine();
            if (first == null || second == null) return false;
            if (!double.TryParse(first, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out fraction)) return false;
            line = second;
            return true;
        }
        catch (Exception)
        {
            // Файл может быть открыт записью в ту же долю секунды: просто читаем в
            // следующий раз, а не показываем пользователю ложную ошибку.
            return false;
        }
    }

    private void Remember(string line)
    {
        // Empty captions and repeats of the last step are left out of the log.
        if (line.Length == 0) return;
        if (string.Equals(_step, line, StringComparison.Ordinal)) return;
        _step = line;
        Log.Text += line + "\n";
    }

    private void Report(string line, double fraction)
    {
        // Ход пишем в файл в любом случае: окно может быть закрыто, а установку мы не бросаем.
        WriteProgress(fraction, line);

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Remember(line);
            Status.Text = fraction >= 0
                ? line + " — " + (int)Math.Round(Math.Clamp(fraction * 100, 0, 100)) + "%"
                : line;
            if (fraction >= 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Value = Math.Clamp(fraction * 100, 0, 100);
            }
        });
    }

    internal static void WriteProgress(double fraction, string line)
    {
        // Ход пишется в общий файл: его читает окно, запущенное без прав администратора.
        try
        {
            // Invariant culture keeps the decimal point a dot, matching the invariant parse in
            // ReadProgress. Newlines in the caption are replaced because the reader expects
            // exactly two lines: the fraction, then the text.
            var text = fraction.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + line.Replace('\n', ' ');
            File.WriteAllText(Installer.ProgressPath, text);
        }
        catch
        {
            // Маленькая витрина установки не обязана падать из-за временного файла.
        }
    }
}
