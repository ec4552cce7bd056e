/*
 * Turns loaded textures into DXT-compressed .dds files and reads them back, and keeps parsed
 * .craft files in a compact binary form. Texture caching has two steps. Prepare runs on the main
 * thread to pull pixels off the GPU and compress them. WriteRaw can then write a 128-byte header
 * and the raw block data from any thread, and Read parses the same layout and uploads it as a new
 * texture. The craft cache hooks ConfigNode.Load(string): the prefix returns a node rebuilt from
 * the binary file when that file is at least as new as the .craft, and the postfix writes it when
 * it is missing or older.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace LoadFix
{
    // ─────────────────────────────────────────────────────────────────────────
    // DDS texture cache helpers
    // ─────────────────────────────────────────────────────────────────────────
    internal static class DdsUtil
    {
        // ── DDS constants ────────────────────────────────────────────────────
        const uint DDSD_CAPS        = 0x1;
        const uint DDSD_HEIGHT      = 0x2;
        const uint DDSD_WIDTH       = 0x4;
        const uint DDSD_PIXELFORMAT = 0x1000;
        const uint DDSD_MIPMAPCOUNT = 0x20000;
        const uint DDSD_LINEARSIZE  = 0x80000;
        const uint DDPF_FOURCC      = 0x4;
        const uint DDSCAPS_TEXTURE  = 0x1000;
        const uint DDSCAPS_COMPLEX  = 0x8;
        const uint DDSCAPS_MIPMAP   = 0x400000;
        static readonly uint MagicDDS  = 0x20534444; // "DDS "
        static readonly byte[] FourCC_DXT1 = System.Text.Encoding.ASCII.GetBytes("DXT1");
        static readonly byte[] FourCC_DXT5 = System.Text.Encoding.ASCII.GetBytes("DXT5");

        // ── Write ────────────────────────────────────────────────────────────

        /// <summary>
        /// Reads compressed texture bytes from the GPU on the main thread.
        /// Must be called from the main thread (Unity requirement for RenderTexture blit).
        /// Returns false on failure.
        /// </summary>
        public static bool Prepare(Texture2D tex, out byte[] raw, out int w, out int h,
                                    out int mipCount, out bool isDxt5)
        {
            // Outputs are cleared first so every false return leaves them defined; a null texture
            // fails before any GPU work is done.
            raw = null; w = h = mipCount = 0; isDxt5 = false;
            if (tex == null) return false;

            // Blit through a RenderTexture so isReadable does not need to be set.
            RenderTexture rt = RenderTexture.GetTemporary(
                tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // Drawing into a temporary ARGB32 render target lets the pixels be read back even when
            // the source texture has no CPU-side copy.
            Graphics.Blit(tex, rt);

            // ReadPixels copies from whichever render texture is active, so rt is made active only
            // for the read and the previous target is restored before the temporary is released.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // Created without a mip chain, so mipmapCount below is 1 and WriteDdsHeader leaves out
            // the mip count and mip caps.
            Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.ARGB32, false);
            readable.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            readable.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            // Compress in-place as DXT5 (handles alpha); falls back to DXT1 for RGB-only.
            readable.Compress(false);
            // The format is read back after compression instead of assumed, so the header's FourCC
            // and block size match the bytes that GetRawTextureData returns.
            isDxt5 = readable.format == TextureFormat.DXT5;
            w = readable.width; h = readable.height;
            mipCount = readable.mipmapCount;
            raw = readable.GetRawTextureData();
            // raw is a managed copy, so the intermediate texture can be destroyed at once; success
            // requires non-empty data.
            UnityEngine.Object.DestroyImmediate(readable);
            return raw != null && raw.Length > 0;
        }

        /// <summary>Writes prepared raw bytes to a .dds file. Safe to call off the main thread.</summary>
        public static bool WriteRaw(string path, byte[] raw, int w, int h,
                                     int mipCount, bool isDxt5)
        {
            // Any I/O error is logged and reported as false rather than thrown into the
            // thread-pool work item that calls this.
            try
            {
                // FileMode.Create truncates an existing file, so an older cache entry is fully
                // replaced.
                using (FileStream fs = File.Open(path, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    WriteDdsHeader(bw, w, h, mipCount, isDxt5);
                    bw.Write(raw);
                }
                return true;
            }
            catch (Exception e)
            {
                LoadFixAddon.LogWarn("DdsUtil.WriteRaw failed for " + path + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the 4-byte magic and the 124-byte surface description, 128 bytes in all, in the
        /// exact field order Read expects; block data follows directly.
        /// </summary>
        static void WriteDdsHeader(BinaryWriter bw, int width, int height, int mipCount, bool isDxt5)
        {
            // Mip count and the COMPLEX/MIPMAP caps are declared only for more than one level;
            // otherwise the count field is written as 0.
            bool hasMips = mipCount > 1;
            uint flags = DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PIXELFORMAT | DDSD_LINEARSIZE;
            if (hasMips) flags |= DDSD_MIPMAPCOUNT;
            int blockSize = isDxt5 ? 16 : 8;
            // Linear size is the byte count of the top level in 4×4 blocks rounded up, at 8 bytes
            // each for DXT1 or 16 for DXT5. A 100×60 DXT5 texture gives 25 × 15 × 16 = 6000 bytes;
            // Max(1, …) keeps a level smaller than one block at one block.
            uint pitchOrLinear = (uint)(Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * blockSize);
            uint caps = DDSCAPS_TEXTURE;
            if (hasMips) caps |= DDSCAPS_COMPLEX | DDSCAPS_MIPMAP;

            bw.Write(MagicDDS);
            bw.Write(124u);                    // DDSURFACEDESC2 size
            bw.Write(flags);
            bw.Write((uint)height);
            bw.Write((uint)width);
            bw.Write(pitchOrLinear);
            bw.Write(0u);                      // depth
            bw.Write(hasMips ? (uint)mipCount : 0u);
            for (int i = 0; i < 11; i++) bw.Write(0u); // reserved
            // DDPIXELFORMAT
            bw.Write(32u);                     // size
            bw.Write(DDPF_FOURCC);
            // The FourCC is written as four raw bytes, not a length-prefixed string, so it fills
            // exactly the four bytes Read takes.
            bw.Write(isDxt5 ? FourCC_DXT5 : FourCC_DXT1);
            bw.Write(0u); bw.Write(0u); bw.Write(0u); bw.Write(0u); bw.Write(0u); // masks
            bw.Write(caps);
            bw.Write(0u);                      // caps2
            bw.Write(0u); bw.Write(0u); bw.Write(0u);
        }

        // ── Read ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Loads a .dds file into a Texture2D. Must be called on the main thread
        /// (texture upload to GPU must happen on main thread).
        /// Returns null if the file is missing, invalid, or unsupported.
        /// </summary>
        public static Texture2D Read(string path, bool mipmap = true)
        {
            try
            {
                // The whole file is read into memory so the header can be parsed with a reader and
                // the payload copied out of the same array.
                byte[] fileBytes = File.ReadAllBytes(path);
                using (var ms = new MemoryStream(fileBytes))
                using (var br = new BinaryReader(ms))
                {
                    if (br.ReadUInt32() != MagicDDS)
                    {
                        LoadFixAddon.LogWarn("Not a DDS file: " + path);
                        return null;
                    }
                    br.ReadUInt32(); // dwSize
                    br.ReadUInt32(); // dwFlags
                    int height   = (int)br.ReadUInt32();
                    int width    = (int)br.ReadUInt32();
                    br.ReadUInt32(); // pitchOrLinear
                    br.ReadUInt32(); // depth
                    int mipCount = (int)br.ReadUInt32();
                    // Offsets mirror WriteDdsHeader: 32 bytes of magic and leading fields, then 44
                    // reserved bytes, then the pixel-format size and flags before the FourCC.
                    br.BaseStream.Seek(44, SeekOrigin.Current); // skip 11 reserved uint32s

                    br.ReadUInt32(); // ddpfSize
                    br.ReadUInt32(); // ddpfFlags
                    byte[] fourcc = br.ReadBytes(4);
                    br.BaseStream.Seek(20, SeekOrigin.Current); // skip bit masks (5 × uint32)

                    // After the masks and this caps block the stream sits at byte 128, where the
                    // texture data starts.
                    br.BaseStream.Seek(20, SeekOrigin.Current); // caps + reserved
                    string fcStr = System.Text.Encoding.ASCII.GetString(fourcc);
                    TextureFormat fmt;
                    // Only the two formats WriteDdsHeader can produce are accepted; any other
                    // FourCC returns null.
                    switch (fcStr)
                    {
                        case "DXT1": fmt = TextureFormat.DXT1; break;
                        case "DXT5": fmt = TextureFormat.DXT5; break;
                        default:
                            LoadFixAddon.LogWarn("Unsupported DDS format " + fcStr + " in " + path);
                            return null;
                    }

                    // A mip chain is allocated only when the caller asks for one and the file
                    // declares more than one level.
                    bool hasMips = mipmap && mipCount > 1;
                    Texture2D tex = new Texture2D(width, height, fmt, hasMips);
                    // Remaining bytes are raw mip data
                    int dataStart = (int)br.BaseStream.Position;
                    int dataLen   = fileBytes.Length - dataStart;
                    byte[] rawData = new byte[dataLen];
                    Array.Copy(fileBytes, dataStart, rawData, 0, dataLen);
                    tex.LoadRawTextureData(rawData);
                    // No mipmaps are regenerated because any levels come from the file;
                    // makeNoLongerReadable frees the CPU copy after upload.
                    tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    return tex;
                }
            }
            catch (Exception e)
            {
                // Missing files, truncated headers and upload errors all end here and give null.
                LoadFixAddon.LogWarn("DdsUtil.Read failed for " + path + ": " + e.Message);
                return null;
            }
        }
    }

    // ─── Harmony patch: serve .craft files from a binary cache ──────────────
    // ConfigNode.Load(string) on a .craft file is answered from a binary copy when the
    // copy is at least as new as the craft file; otherwise the original parser runs and
    // its result is written to the cache.
    [HarmonyPatch(typeof(ConfigNode), "Load", new Type[] { typeof(string) })]
    internal static class CraftFileCachePatch
    {
        // Every craft path maps to one file in this folder, named by the hash from GetCachePath.
        static readonly string CacheDir = Path.Combine(
            KSPUtil.ApplicationRootPath, "GameData", "LoadFix", "PluginData", "CraftCache");

        // Prefix: serve cached binary when it is fresh.
        static bool Prefix(string fileFullName, ref ConfigNode __result)
        {
            // Anything other than an existing .craft file goes straight to the original
            // ConfigNode.Load.
            if (string.IsNullOrEmpty(fileFullName)) return true;
            if (!fileFullName.EndsWith(".craft", StringComparison.OrdinalIgnoreCase)) return true;
            if (!File.Exists(fileFullName)) return true;

            try
            {
                Directory.CreateDirectory(CacheDir);
                string cachePath = GetCachePath(fileFullName);
                // Fresh means the cache's write time is not earlier than the craft's; saving the
                // craft again makes it newer and forces a re-parse.
                if (File.Exists(cachePath) &&
                    File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(fileFullName))
                {
                    var node = ReadBinary(cachePath);
                    // Returning false skips the original parser; Harmony still runs the postfix,
                    // which finds the cache fresh and does not rewrite it.
                    if (node != null) { __result = node; return false; } // skip original parser
                }
            }
            catch { }
            // A missing, stale or unreadable cache, or any exception above, falls through to the
            // original parser.
            return true;
        }

        // Postfix: write cache after miss.
        static void Postfix(string fileFullName, ConfigNode __result)
        {
            // A null result means the original parse produced nothing, so there is nothing to
            // cache.
            if (__result == null) return;

            if (string.IsNullOrEmpty(fileFullName)) return;
            if (!fileFullName.EndsWith(".craft", StringComparison.OrdinalIgnoreCase)) return;

            // The freshness test is the inverse of the prefix's, so a result that was just served
            // from the cache is not written back.
            try
            {
                Directory.CreateDirectory(CacheDir);
                string cachePath = GetCachePath(fileFullName);
                // Skip write if cache is still fresh
                if (!File.Exists(cachePath) ||
                    File.GetLastWriteTimeUtc(cachePath) < File.GetLastWriteTimeUtc(fileFullName))
                    WriteBinary(__result, cachePath);
            }
            catch { }
        }

        // FNV-1a 32-bit hash of the lowercased craft path
        static string GetCachePath(string craftPath)
        {
            // Lowercasing first makes paths that differ only in case share one file. Each UTF-8
            // byte is XORed into the hash, which is then multiplied by the FNV prime. The result
            // is formatted as eight zero-padded hex digits plus .bin.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(craftPath.ToLowerInvariant());
            uint hash = 2166136261u;
            foreach (byte b in bytes) { hash ^= b; hash *= 16777619u; }
            return Path.Combine(CacheDir, hash.ToString("x8") + ".bin");
        }

        static void WriteBinary(ConfigNode node, string path)
        {
            using (var fs = File.Open(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs, System.Text.Encoding.UTF8))
                WriteNode(bw, node);
        }

        static ConfigNode ReadBinary(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var br = new BinaryReader(fs, System.Text.Encoding.UTF8))
                return ReadNode(br);
        }

        // Serialises depth-first: name, value count, each name/value pair, child count, then each
        // child recursively. BinaryWriter length-prefixes strings in UTF-8, and null names or
        // values are written as empty strings, so they read back as empty rather than null.
        static void WriteNode(BinaryWriter bw, ConfigNode node)
        {
            bw.Write(node.name ?? "");
            bw.Write(node.values.Count);
            foreach (ConfigNode.Value kv in node.values)
            { bw.Write(kv.name ?? ""); bw.Write(kv.value ?? ""); }
            bw.Write(node.nodes.Count);
            foreach (ConfigNode child in node.nodes)
                WriteNode(bw, child);
        }

        // Mirrors WriteNode field for field and adds values and children in stored order, so
        // repeated keys and ordering survive the round trip. A truncated file throws here, and the
        // prefix's catch then lets the normal parse run.
        static ConfigNode ReadNode(BinaryReader br)
        {
            var node = new ConfigNode(br.ReadString());
            int vc = br.ReadInt32();
            for (int i = 0; i < vc; i++) node.AddValue(br.ReadString(), br.ReadString());
            int nc = br.ReadInt32();
            for (int i = 0; i < nc; i++) node.AddNode(ReadNode(br));
            return node;
        }
    }
}
