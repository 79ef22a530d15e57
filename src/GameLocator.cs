using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RobRunTurkce
{
    /// <summary>Finds the ROB RUN folder and the paths inside it.</summary>
    public static class GameLocator
    {
        /// <summary>
        /// Looks in every Steam library folder for steamapps\common\ROB RUN; null when none holds
        /// the game.
        /// </summary>
        public static string Find()
        {
            foreach (string lib in SteamLibraries())
            {
                string dir = Path.Combine(lib, "steamapps", "common", "ROB RUN");
                if (IsGameDir(dir)) return dir;
            }
            return null;
        }

        // Steam's own folder, then the libraries that its libraryfolders.vdf lists.
        private static IEnumerable<string> SteamLibraries()
        {
            string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            yield return steam;
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) yield break;
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                yield return m.Groups[1].Value.Replace("\\\\", "\\");
        }

        public static bool IsGameDir(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "ROB RUN.exe"))
                && Directory.Exists(BundleDir(dir));
        }

        public static string BundleDir(string game)
        {
            return Path.Combine(game, "ROB RUN_Data", "StreamingAssets", "aa", "StandaloneWindows64");
        }

        /// <summary>The build-guid line of boot.config; null when the file or the line is missing.</summary>
        public static string BuildGuid(string game)
        {
            string boot = Path.Combine(game, "ROB RUN_Data", "boot.config");
            if (!File.Exists(boot)) return null;
            foreach (string line in File.ReadAllLines(boot))
                if (line.StartsWith("build-guid="))
                    return line.Substring("build-guid=".Length).Trim();
            return null;
        }
    }
}
