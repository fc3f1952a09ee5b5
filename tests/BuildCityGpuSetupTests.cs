/*
 * Each test creates a data directory holding empty files that stand in for browser executables,
 * calls Run, and then checks both the printed lines and the entries read back by RegistryValues.
 * xUnit makes a new instance for every test, so each test gets a fresh home directory, and Dispose
 * deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// Runs the built program under Mono as the README starts it, each test with its own HOME and
// XDG_DATA_HOME, and reads the result back from Mono's registry files under that HOME.
public class BuildCityGpuSetupTests : IDisposable
{
    /// <summary>
    /// The expected output lines and registry value names are built as the data root, a slash, and
    /// these constants with their backslashes kept, while Place writes the files at the slash form.
    /// </summary>
    private const string Chrome = @"Google\Chrome\Application\chrome.exe";
    private const string Opera = @"Programs\Opera\opera.exe";
    private const string Brave = @"BraveSoftware\Brave-Browser\Application\brave.exe";

    /// <summary>
    /// This is four directories up from the test output, at the net48 Debug build, so the program
    /// has to be built before these tests run.
    /// </summary>
    private static readonly string Program = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/BuildCityGpuSetup.exe"));

    private readonly string home = Directory.CreateTempSubdirectory("gpusetup").FullName;

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void RegistersEachInstalledBrowserAsHighPerformance()
    {
        string data = Path.Combine(home, "data");
        Place(data, Chrome);
        Place(data, Opera);

        (int exitCode, string output) = Run(data);

        Assert.Equal(0, exitCode);
        Assert.Contains("OK: " + data + "/" + Chrome + "\n", output);
        Assert.Contains("OK: " + data + "/" + Opera + "\n", output);
        Assert.Contains("Registered 2 browser executable(s)", output);
        Dictionary<string, XElement> values = RegistryValues();
        Assert.Equal(new[] { data + "/" + Chrome, data + "/" + Opera }, values.Keys.Order());
        foreach (XElement value in values.Values)
        {
            Assert.Equal("string", value.Attribute("type").Value);
            Assert.Equal("GpuPreference=2;", value.Value);
        }
    }

    [Fact]
    public void SaysSoWhenNoBrowserIsFoundAndTakesNoBareRelativePath()
    {
        string data = Path.Combine(home, "data");
        Directory.CreateDirectory(data);
        // On Unix this creates a single file, named with a backslash, in the working directory
        // rather than under data, so it would only be found if a bare relative path were resolved.
        File.WriteAllText(Path.Combine(home, @"Safari\Safari.exe"), "");

        (int exitCode, string output) = Run(data);

        Assert.Equal(0, exitCode);
        Assert.Contains("No supported browser executable was found.", output);
        Assert.DoesNotContain("OK:", output);
        Assert.Empty(RegistryValues());
    }

    [Fact]
    public void OneFailedWriteIsReportedAndTheOthersStillGo()
    {
        // Mono refuses value names over 255 characters: Brave's path passes that, Opera's not.
        string data = Path.Combine(home, new string('x', 210 - home.Length - 1));
        // Worked numbers: data is 210 characters long, so Brave's 49-character suffix plus the
        // slash gives 260, while Opera's 24 gives 235.
        Place(data, Brave);
        Place(data, Opera);

        (int exitCode, string output) = Run(data);

        Assert.Equal(0, exitCode);
        // The pattern requires an indented, non-blank message line right after the failed path.
        Assert.Matches("Failed: " + Regex.Escape(data + "/" + Brave) + "\n  \\S", output);
        Assert.Contains("OK: " + data + "/" + Opera + "\n", output);
        Assert.Contains("Registered 1 browser executable(s)", output);
        Assert.Equal(new[] { data + "/" + Opera }, RegistryValues().Keys);
    }

    [Fact]
    public void EndsWithExitCodeOneWhenTheKeyCannotBeOpened()
    {
        // A plain file sits where Mono's .mono directory would go, so the registry key under it
        // cannot be created.
        File.WriteAllText(Path.Combine(home, ".mono"), "");

        (int exitCode, string output) = Run(Path.Combine(home, "data"));

        Assert.Equal(1, exitCode);
        Assert.Contains("GPU setup failed.", output);
    }

    private static void Place(string data, string browser)
    {
        // Backslashes become slashes so that nested directories are created on Unix.
        string file = Path.Combine(data, browser.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "");
    }

    private (int, string) Run(string data)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", Program)
        {
            WorkingDirectory = home,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = data;
        // Mono's IO mapping tolerates backslash separators and case differences, so the program's
        // paths reach the files Place wrote.
        start.Environment["MONO_IOMAP"] = "all";
        using Process process = Process.Start(start);
        process.StandardInput.WriteLine();
        process.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe cannot stall the child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private Dictionary<string, XElement> RegistryValues()
    {
        string file = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/directx/usergpupreferences/values.xml");
        // A missing file means nothing was written, so an empty dictionary is returned; a
        // duplicate name would throw.
        return File.Exists(file)
            ? XDocument.Load(file).Root.Elements("value").ToDictionary(value => value.Attribute("name").Value)
            : new Dictionary<string, XElement>();
    }
}
