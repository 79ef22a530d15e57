using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RobRunTurkce;
using Xunit;

// Some tests set the updater's static overrides: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobRunCN.Tests
{
    /// <summary>A temporary copy of the stand-in game in stubs/game, and the program run on it as a user runs it.</summary>
    public sealed class TestGame : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "robruncn-" + Guid.NewGuid().ToString("N"));
        public string Game => Path.Combine(Root, "game");
        public string Cache => Path.Combine(Root, "cache");
        public string Backup => Path.Combine(Root, "backup");
        public string BundleDir => GameLocator.BundleDir(Game);

        public TestGame(bool copyGame = true)
        {
            Directory.CreateDirectory(Root);
            if (copyGame) Copy(Path.Combine(Repo, "stubs", "game"), Game);
        }

        /// <summary>Runs Program.Main with the game, cache and backup folders of this copy added.</summary>
        public (int Code, string Output) RunOnGame(params string[] args)
        {
            var all = new string[args.Length + 6];
            args.CopyTo(all, 0);
            new[] { "--oyun", Game, "--onbellek-klasoru", Cache, "--yedek-klasoru", Backup }.CopyTo(all, args.Length);
            return Run(all);
        }

        public (int Code, string Output) Run(params string[] args) => Run(Path.Combine(Root, "data"), args);

        public static (int Code, string Output) Run(string dataHome, params string[] args)
        {
            // A separate process, as a user starts it: Program.Main replaces Console's writer when
            // it sets the output encoding, and the updater's data folder is this copy's own.
            // The original file, not xunit's shadow copy: the bundle code needs the libraries beside it.
            string exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe,
                (mono ? Program.Quote(exe) + " " : "") + string.Join(" ", args.Select(Program.Quote)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false),
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs", "game"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d ?? throw new DirectoryNotFoundException("stubs/game not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
