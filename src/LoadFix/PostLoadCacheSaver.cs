/*
 * At the main menu, converts each loaded texture that came from a PNG, MBM, TGA or truecolor file
 * into a .dds next to its source, skipping those whose .dds is at least as new. A coroutine first
 * counts the work for an on-screen progress message. It then prepares compressed bytes for each
 * texture on the main thread, queues the file write to the thread pool, and yields a frame once
 * about 14 ms have passed. On later launches StartPrewarm skips warming sources that have a .dds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace LoadFix
{
    /// <summary>
    /// Fires at the main menu, once GameDatabase has loaded all textures.
    /// Blits each texture through a RenderTexture to read pixels without requiring
    /// isReadable, compresses to DXT in-memory, then writes the DDS on a thread pool.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, once: true)]
    internal class PostLoadCacheSaver : MonoBehaviour
    {
        static readonly string[] Cachable = { ".png", ".mbm", ".tga", ".truecolor" };
        /// <summary>
        /// Work goes on until this many milliseconds have passed, then the coroutine yields one
        /// frame.
        /// </summary>
        const long FrameBudgetMs = 14;

        ScreenMessage _msg;

        void Start() => StartCoroutine(Run());

        IEnumerator Run()
        {
            var db = GameDatabase.Instance.databaseTexture;

            int total = 0;
            // This first pass only counts, so the progress message can show a fixed total.
            for (int i = 0; i < db.Count; i++) if (NeedsCache(db[i])) total++;

            if (total == 0)
            {
                ScreenMessages.PostScreenMessage(
                    "[LoadFix] Texture cache warm — next launch will be faster.",
                    5f, ScreenMessageStyle.UPPER_CENTER);
                yield break;
            }

            _msg = ScreenMessages.PostScreenMessage(
                "[LoadFix] Building DDS cache: 0 / " + total,
                float.MaxValue, ScreenMessageStyle.UPPER_CENTER);

            int written = 0, skipped = 0;
            var sw = Stopwatch.StartNew();

            for (int i = 0; i < db.Count; i++)
            {
                var ti = db[i];
                if (!NeedsCache(ti)) continue;

                string srcPath = ti.file.fullPath;
                string ddsPath = Path.ChangeExtension(srcPath, ".dds");

                try
                {
                    // Declared inside the loop so each queued closure captures its own buffer,
                    // sizes and path rather than those of a later iteration.
                    byte[] raw;
                    int w, h, mips;
                    bool dxt5;
                    // Main thread: read pixels off the GPU
                    if (!DdsUtil.Prepare(ti.texture, out raw, out w, out h, out mips, out dxt5))
                    { skipped++; continue; }

                    // Thread pool: write pre-built bytes to disk
                    ThreadPool.QueueUserWorkItem(_ =>
                        DdsUtil.WriteRaw(ddsPath, raw, w, h, mips, dxt5));
                    // Counts textures handed to the pool; WriteRaw's result is not checked, so a
                    // write that fails later is still counted here.
                    written++;
                    if (_msg != null)
                        _msg.message = "[LoadFix] Building DDS cache: " + written + " / " + total;
                }
                catch (Exception e)
                {
                    LoadFixAddon.LogWarn("Skipped " + Path.GetFileName(srcPath) + ": " + e.Message);
                    skipped++;
                }

                // The check follows each texture, so one slow texture can run a frame past the
                // budget.
                if (sw.ElapsedMilliseconds >= FrameBudgetMs)
                {
                    sw.Restart(); // exclude the yield itself from the next budget window
                    yield return null;
                }
            }

            // The progress message was posted with an unlimited duration and stays until removed
            // here.
            ScreenMessages.RemoveMessage(_msg);
            ScreenMessages.PostScreenMessage(
                "[LoadFix] " + written + " textures cached. Next launch will load faster.",
                6f, ScreenMessageStyle.UPPER_CENTER);

            LoadFixAddon.Log("DDS cache done: " + written + " written, " + skipped + " skipped.");
        }

        /// <summary>
        /// A texture qualifies when it and its source path exist, the lowercased extension is in
        /// Cachable, and the .dds is missing or older. Example: Parts/Tank.PNG is checked against
        /// Parts/Tank.dds. A timestamp error counts as not needing a cache.
        /// </summary>
        static bool NeedsCache(GameDatabase.TextureInfo ti)
        {
            if (ti?.texture == null || ti.file?.fullPath == null) return false;
            string srcPath = ti.file.fullPath;
            string ext = Path.GetExtension(srcPath)?.ToLowerInvariant();
            bool isCachable = false;
            foreach (string c in Cachable)
                if (ext == c) { isCachable = true; break; }
            if (!isCachable) return false;

            string ddsPath = Path.ChangeExtension(srcPath, ".dds");
            if (!File.Exists(ddsPath)) return true;
            try { return File.GetLastWriteTimeUtc(ddsPath) < File.GetLastWriteTimeUtc(srcPath); }
            catch { return false; }
        }
    }
}
