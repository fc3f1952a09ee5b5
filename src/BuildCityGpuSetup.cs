/*
 * Registers installed web browsers with Windows' per-user DirectX GPU preference list so that each
 * one is asked to run on the High performance GPU. Main opens or creates the preference key under
 * the current user's hive. It asks GetBrowserPaths for a set of candidate executable locations and
 * writes one string value for each file that actually exists. It then prints a summary and waits
 * for Enter. Every return path calls Pause first, and the exit code is 1 only when the key cannot
 * be opened or an unexpected error escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

internal static class BuildCityGpuSetup
{
    private const string RegistryPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// This exact text is written as the data of every value. The console messages describe it as
    /// the High performance setting.
    /// </summary>
    private const string GpuPreferenceValue = "GpuPreference=2;";

    private static int Main()
    {
        Console.Title = "BuildCity GPU Setup";
        Console.WriteLine("BuildCity GPU setup");
        Console.WriteLine();
        Console.WriteLine("This tool registers installed browsers as High performance GPU apps.");
        Console.WriteLine("Administrator permission is not required for current-user settings.");
        Console.WriteLine("Close every browser window and reopen it after this finishes.");
        Console.WriteLine();

        try
        {
            // The key sits under HKEY_CURRENT_USER, which is why no elevation is needed.
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key == null)
                {
                    Console.WriteLine("Failed to open the Windows GPU preference registry key.");
                    Pause();
                    return 1;
                }

                int registered = 0;
                foreach (string browserPath in GetBrowserPaths())
                {
                    // Candidates that are not on disk are skipped silently and are not counted, so
                    // a machine with only Edge reports exactly one registration.
                    if (!File.Exists(browserPath))
                    {
                        continue;
                    }

                    // The try is per browser, so a write that fails for one path is reported and
                    // the loop goes on with the next path. A failed write does not add to
                    // registered.
                    try
                    {
                        // The value name is the full executable path. Running the tool again
                        // overwrites the same values instead of adding duplicates.
                        key.SetValue(browserPath, GpuPreferenceValue, RegistryValueKind.String);
                        registered++;
                        Console.WriteLine("OK: " + browserPath);
                    }
                    catch (Exception error)
                    {
                        Console.WriteLine("Failed: " + browserPath);
                        Console.WriteLine("  " + error.Message);
                    }
                }

                Console.WriteLine();
                // Finding no browser still reaches the final Pause and returns 0. Only the outer
                // catch and the null key produce exit code 1.
                if (registered == 0)
                {
                    Console.WriteLine("No supported browser executable was found.");
                    Console.WriteLine("Install Chrome, Edge, Brave, Firefox, Whale, or Opera and run this file again.");
                }
                else
                {
                    Console.WriteLine("Registered " + registered + " browser executable(s) for High performance GPU.");
                    Console.WriteLine("Restart every open browser window before checking WebGL renderer again.");
                }
            }
        }
        catch (Exception error)
        {
            Console.WriteLine("GPU setup failed.");
            Console.WriteLine(error.Message);
            Pause();
            return 1;
        }

        Pause();
        return 0;
    }

    private static IEnumerable<string> GetBrowserPaths()
    {
        // Case-insensitive matching makes paths that differ only in letter case count once. For
        // example, when two base folders resolve to the same directory, the combined path is added
        // a single time.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Google\Chrome\Application\chrome.exe");

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Microsoft\Edge\Application\msedge.exe");

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"BraveSoftware\Brave-Browser\Application\brave.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"BraveSoftware\Brave-Browser\Application\brave.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"BraveSoftware\Brave-Browser\Application\brave.exe");

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Mozilla Firefox\firefox.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Mozilla Firefox\firefox.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Mozilla Firefox\firefox.exe");

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Naver\Naver Whale\Application\whale.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Naver\Naver Whale\Application\whale.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Naver\Naver Whale\Application\whale.exe");

        // Opera and Opera GX are looked for only under the per-user local application data folder.
        AddBrowserPath(paths, GetLocalAppData(), @"Programs\Opera\opera.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Programs\Opera GX\opera.exe");

        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Safari\Safari.exe");
        AddBrowserPath(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Safari\Safari.exe");
        AddBrowserPath(paths, GetLocalAppData(), @"Apple Computer\Safari\Safari.exe");

        return paths;
    }

    private static string GetLocalAppData()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    private static void AddBrowserPath(HashSet<string> paths, string basePath, string relativePath)
    {
        // GetFolderPath returns an empty string when a special folder is not available. Skipping
        // that case keeps a bare relative path from being added and later checked against the
        // working directory.
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return;
        }

        paths.Add(Path.Combine(basePath, relativePath));
    }

    /// <summary>
    /// Holds the console window open until Enter so the output can be read when the tool is
    /// launched by double-click.
    /// </summary>
    private static void Pause()
    {
        Console.WriteLine();
        Console.WriteLine("Press Enter to close.");
        Console.ReadLine();
    }
}
