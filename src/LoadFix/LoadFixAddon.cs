/*
 * Starts the plugin when the game launches. It creates the plugin data folder, loads the
 * internal-part hash cache from it, applies each Harmony patch class in the assembly, and starts
 * background reads of asset files so later loads find them in the OS page cache. Both prewarm
 * routines list files in one thread-pool item and queue one read per file. They count finished
 * reads with Interlocked so the completion message is logged once, by the last read to end. It
 * also supplies the prefixed log helpers used by the other classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace LoadFix
{
    /// <summary>
    /// LoadFix — loading speed improvements.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, once: true)]
    public class LoadFixAddon : MonoBehaviour
    {
        internal static string PluginDataDir { get; private set; }

        const string LogPrefix = "[LoadFix] ";

        // File extensions worth prewarming — textures, models, binary blobs.
        static readonly string[] PrewarmExtensions = {
            "*.mu", "*.dds", "*.png", "*.mbm", "*.tga", "*.truecolor", "*.bundle"
        };

        /// <summary>
        /// Background thread: walks each directory's file tree and reads bytes into the
        /// OS page cache.
        /// </summary>
        internal static void PrewarmDirectories(params string[] dirs)
        {
            // File listing also happens off the main thread; directories that are missing or can't
            // be listed are skipped silently.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var paths = new List<string>();
                foreach (string dir in dirs)
                {
                    if (!Directory.Exists(dir)) continue;
                    try { paths.AddRange(Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)); }
                    catch { }
                }
                // With no files nothing is queued, and returning here also skips a completion
                // count that no read would reach.
                if (paths.Count == 0) return;
                Log("Scene prewarm: warming " + paths.Count + " files...");
                int completed = 0, total = paths.Count;
                foreach (string p in paths)
                {
                    ThreadPool.QueueUserWorkItem(__ =>
                    {
                        // Bytes are read in 64 KB chunks and discarded, because only the caching
                        // side effect matters; errors are ignored, so finally still advances the
                        // count.
                        try { using (var fs = File.OpenRead(p)) { byte[] buf = new byte[65536]; while (fs.Read(buf, 0, buf.Length) > 0) { } } }
                        catch { }
                        finally { if (Interlocked.Increment(ref completed) == total) Log("Scene prewarm complete — " + total + " files."); }
                    });
                }
            }, null);
        }

        void Awake()
        {
            DontDestroyOnLoad(this);
            // PluginDataDir must exist before InternalCache.Init builds its path from it and loads
            // the saved hashes, which happens before the patches that compare against those hashes
            // are applied.
            PluginDataDir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "LoadFix", "PluginData");
            Directory.CreateDirectory(PluginDataDir);
            LoadFix.PartLoad.InternalCache.Init(PluginDataDir);
            ApplyPatches();
            StartPrewarm();
        }

        static void StartPrewarm()
        {
            string root = KSPUtil.ApplicationRootPath;
            string gameData = Path.Combine(root, "GameData");
            string thumbs = Path.Combine(root, "@thumbs");

            // Run on a thread-pool thread so we don't delay main-menu startup.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var paths = new List<string>();

                // Models, DDS files and bundles are always warmed; image sources below are skipped
                // when a sibling .dds exists, e.g. Parts/tank.png with Parts/tank.dds, the file
                // PostLoadCacheSaver writes.
                foreach (string ext in new[] { "*.mu", "*.dds", "*.bundle" })
                    try { paths.AddRange(Directory.GetFiles(gameData, ext, SearchOption.AllDirectories)); } catch { }

                // PNG/MBM/TGA: warm only files that don't yet have a DDS cache; cached ones
                // are read as tiny DDS files and don't need source warming
                foreach (string ext in new[] { "*.png", "*.mbm", "*.tga", "*.truecolor" })
                    try { foreach (string f in Directory.GetFiles(gameData, ext, SearchOption.AllDirectories))
                          if (!File.Exists(Path.ChangeExtension(f, ".dds"))) paths.Add(f); } catch { }

                // vehicle editor thumbnails
                try { paths.AddRange(Directory.GetFiles(thumbs, "*.png", SearchOption.AllDirectories)); } catch { }

                Log($"Prewarming {paths.Count} asset files...");

                // completed is captured by every per-file closure and incremented from many pool
                // threads, hence Interlocked. When paths is empty no read is queued and the
                // completion line is never logged.
                int completed = 0;
                int total = paths.Count;

                foreach (string p in paths)
                {
                    ThreadPool.QueueUserWorkItem(__ =>
                    {
                        try
                        {
                            using (var fs = File.OpenRead(p))
                            {
                                byte[] buf = new byte[65536];
                                while (fs.Read(buf, 0, buf.Length) > 0) { }
                            }
                        }
                        catch { }
                        finally
                        {
                            if (Interlocked.Increment(ref completed) == total)
                                Log("Asset prewarm complete — " + total + " files loaded into OS cache.");
                        }
                    });
                }
            }, null);
        }

        /// <summary>
        /// Patch classes are found by their HarmonyPatch attribute and patched one at a time. A
        /// class whose target can't be patched is logged and skipped while the rest still apply.
        /// </summary>
        static void ApplyPatches()
        {
            var harmony = new Harmony("com.loadfix.ksp");
            var succeeded = new List<string>();
            var skipped = new List<string>();
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.GetCustomAttribute<HarmonyPatch>() == null) continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    succeeded.Add(type.Name);
                }
                catch (Exception e)
                {
                    skipped.Add(type.Name);
                    LogWarn("Patch failed [" + type.Name + "]: " + e.Message);
                }
            }
            Log("Patches applied: " + string.Join(", ", succeeded));
            if (skipped.Count > 0) LogWarn("Patches skipped: " + string.Join(", ", skipped));
        }

        internal static void Log(string msg) => Debug.Log(LogPrefix + msg);
        internal static void LogWarn(string msg) => Debug.LogWarning(LogPrefix + msg);
        internal static void LogError(string msg) => Debug.LogError(LogPrefix + msg);
    }
}
