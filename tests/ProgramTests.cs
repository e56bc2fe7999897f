/*
 * Starts the built setup program as a child dotnet process and inspects the files it leaves in its
 * own temp folder.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BravoTro.Setup.Tests;

// Собранный BravoTro.Setup отдельным процессом, со своей временной папкой и без дисплея
public class ProgramTests
{
    /// <summary>
    /// Returns the temp folder the child used, so the caller can read the progress and error files
    /// from it.
    /// </summary>
    private static string Run(params string[] args)
    {
        var temp = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Program).Assembly.Location } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["TMPDIR"] = temp;
        // With no display variables the window cannot open, and a plain start must fail with its
        // display error.
        start.Environment.Remove("DISPLAY");
        start.Environment.Remove("WAYLAND_DISPLAY");
        using var process = Process.Start(start)!;
        // Waits at most 60 seconds, so a hung child fails the test instead of blocking it.
        Assert.True(process.WaitForExit(60_000));
        return temp;
    }

    [Theory]
    [InlineData("--run-install")]
    [InlineData("--uninstall")]
    public void WorkWithoutAdministratorRightsWritesTheRefusal(string arg)
    {
        // The elevated modes, run without administrator rights, write -2 on the first line and the
        // refusal reason on the second.
        var progress = File.ReadAllLines(Path.Combine(Run(arg), "BravoTro-Setup-progress.txt"));
        Assert.Equal("-2", progress[0]);
        Assert.StartsWith("Windows не дала права администратора", progress[1]);
    }

    [Fact]
    public void StartWithoutDisplayLeavesItsError()
    {
        // XOpenDisplay is the X11 call that fails when no display is set, and the program saves
        // that error text.
        var error = File.ReadAllText(Path.Combine(Run(), "BravoTro-Setup-error.txt"));
        Assert.Contains("XOpenDisplay failed", error);
    }
}
