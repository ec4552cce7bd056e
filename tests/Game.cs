using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoadFix.Tests
{
    // Plays the game for the tests. In this process LoadFix is launched once, as KSP does, in a
    // scratch game folder; a new launch runs the example host in a process of its own.
    static class Game
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so Root and Log exist when
        /// the constructor uses them.
        /// </summary>
        public static readonly string Root = NewFolder();
        static readonly StringWriter Log = new StringWriter();

        static Game()
        {
            Write(Root, "GameData/Squad/engine.mu", "model");
            Write(Root, "GameData/Squad/tank.png", "png");
            Write(Root, "GameData/Squad/cached.png", "png");
            Write(Root, "GameData/Squad/cached.dds", "dds");
            Write(Root, "@thumbs/default_VAB_Rocket.png", "png");
            Write(Root, "saves/default/persistent.sfs", "GAME\n{\n}\n");
            Write(Root, "saves/default/Ships/VAB/Rocket.craft", "ship = Rocket\n");
            // Output goes to Log, synchronized because thread-pool work writes to it as well.
            Console.SetOut(TextWriter.Synchronized(Log));
            // This is set before LoadFix is loaded, since its cache paths are built from it.
            KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
            System.Reflection.Assembly.Load("LoadFix"); // KSP loads GameData/LoadFix/Plugins/LoadFix.dll
            AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
            // WaitFor gives up after ten seconds without failing, so a missing line shows up in
            // later checks.
            WaitFor("Asset prewarm complete");
        }

        /// <summary>
        /// Pass this to LogSince or WaitFor to see only output written after this point.
        /// </summary>
        public static int Mark => Log.ToString().Length;
        public static string LogSince(int mark) => Log.ToString().Substring(mark);

        // Waits for the thread-pool work that logs the text.
        public static string WaitFor(string text, int mark = 0)
        {
            for (var sw = Stopwatch.StartNew(); !LogSince(mark).Contains(text) && sw.ElapsedMilliseconds < 10000;) Thread.Sleep(20);
            return LogSince(mark);
        }

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loadfix-" + Guid.NewGuid().ToString("N"))).FullName;

        public static string Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // A new launch of the game over the folder: the example host in its own process; returns its output.
        public static string Launch(string root, params string[] searchTexts)
        {
            // The path and root are quoted, but search texts are joined unquoted, so a text with
            // spaces becomes several arguments.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.exe") + "\" \"" + root + "\" " + string.Join(" ", searchTexts))
                { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }
    }
}
