/*
 * Runs Installer against a fresh temp folder and checks the format of the progress file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace BravoTro.Setup.Tests;

public class InstallerTests
{
    [Fact]
    public void InstallUnpacksTheClientAndRemoveTakesItAway()
    {
        Installer.InstallDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "BravoTro");
        var fractions = new List<double>();
        // The test later requires these fractions to be strictly increasing (distinct and already
        // sorted) and to stay below 1.
        Installer.Install((_, fraction) => fractions.Add(fraction), desktop: true);

        // BravoTro.dll must be among the files unpacked from app.zip.
        Assert.True(File.Exists(Path.Combine(Installer.InstallDir, "BravoTro.dll")));
        Assert.Equal(fractions.Distinct().Order(), fractions);
        Assert.All(fractions, fraction => Assert.InRange(fraction, 0, 0.99));

        var steps = new List<string>();
        Installer.Remove(steps.Add);
        Assert.NotEmpty(steps);
        Assert.False(Directory.Exists(Installer.InstallDir));
    }

    [Fact]
    public void ProgressFileHoldsADotAndOneCaptionLine()
    {
        // Russian culture writes 0,25 with a comma. The expected 0.25 shows the fraction is
        // written without culture formatting, and the caption's line break becomes a space.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        Installer.WriteProgress("Шаг\nдва", 0.25);
        Assert.Equal("0.25\nШаг два", File.ReadAllText(Installer.ProgressPath));
    }
}
