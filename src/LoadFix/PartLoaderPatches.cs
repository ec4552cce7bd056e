/*
 * Times the game's loading of internal props and internal spaces, and keeps a hash of the defining
 * config for each prop or space name between launches. Each prefix restarts a stopwatch. The
 * postfix adds the elapsed time, hashes the source config with PartInfoCache.HashConfig and
 * compares the hash with InternalCache: an equal stored hash is a hit, and anything else stores
 * the new hash as a miss. LoadFixAddon loads InternalCache at startup. When the part loader raises
 * OnPartLoaderLoaded, the totals are logged and the hashes saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace LoadFix.PartLoad
{
    // ─────────────────────────────────────────────────────────────────────────
    // PartLoader patches — timing and internal config hash tracking
    // ─────────────────────────────────────────────────────────────────────────

    // ---------------------------------------------------------------
    // LoadInternalProp — called per internal prop (cockpit seat, etc.)
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PartLoader), "LoadInternalProp")]
    internal static class LoadInternalPropPatch
    {
        /// <summary>
        /// Session-wide totals. The stopwatch is shared by all calls, so each measured span runs
        /// from the latest prefix to this postfix.
        /// </summary>
        static long _totalMs;
        static int  _hits, _misses;
        static readonly Stopwatch _sw = new Stopwatch();

        static void Prefix() => _sw.Restart();

        static void Postfix(UrlDir.UrlConfig urlConf, InternalProp __result)
        {
            _totalMs += _sw.ElapsedMilliseconds;
            // Time is added even for failed loads, but only successful ones with a config take
            // part in hit/miss counting.
            if (__result == null || urlConf?.config == null) return;
            try
            {
                string hash = PartInfoCache.HashConfig(urlConf.config);
                // An unknown name and a changed hash both count as misses and overwrite the stored
                // hash, so an unchanged config is a hit on the next launch.
                if (!InternalCache.TryGetProp(__result.propName, hash))
                    { InternalCache.StoreProp(__result.propName, hash); _misses++; }
                else _hits++;
            }
            catch (Exception e) { LoadFixAddon.LogWarn("LoadInternalPropPatch: " + e.Message); }
        }

        /// <summary>
        /// Loads counted is hits plus misses; calls that stopped at the null check add time but no
        /// count.
        /// </summary>
        internal static void LogStats()
            => LoadFixAddon.Log("InternalProp — " + (_misses + _hits) + " props in " + _totalMs +
                "ms (hits: " + _hits + ", misses: " + _misses + ")");
    }

    // ---------------------------------------------------------------
    // LoadInternalSpace — called per internal space (one per part)
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PartLoader), "LoadInternalSpace")]
    internal static class LoadInternalSpacePatch
    {
        /// <summary>
        /// Same bookkeeping as LoadInternalPropPatch, keyed by the model's internalName instead of
        /// propName.
        /// </summary>
        static long _totalMs;
        static int  _hits, _misses;
        static readonly Stopwatch _sw = new Stopwatch();

        static void Prefix() => _sw.Restart();

        static void Postfix(UrlDir.UrlConfig urlConf, InternalModel __result)
        {
            _totalMs += _sw.ElapsedMilliseconds;
            if (__result == null || urlConf?.config == null) return;
            try
            {
                string hash = PartInfoCache.HashConfig(urlConf.config);
                if (!InternalCache.TryGetSpace(__result.internalName, hash))
                    { InternalCache.StoreSpace(__result.internalName, hash); _misses++; }
                else _hits++;
            }
            catch (Exception e) { LoadFixAddon.LogWarn("LoadInternalSpacePatch: " + e.Message); }
        }

        internal static void LogStats()
            => LoadFixAddon.Log("InternalSpace — " + (_misses + _hits) + " spaces in " + _totalMs +
                "ms (hits: " + _hits + ", misses: " + _misses + ")");
    }

    // ---------------------------------------------------------------
    // InternalModel hash tracking
    // ---------------------------------------------------------------
    internal static class InternalCache
    {
        /// <summary>
        /// Ordinal comparison makes the name lookups case-sensitive, matching the exact strings
        /// written to and read from disk.
        /// </summary>
        static readonly Dictionary<string, string> PropHashes =
            new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> SpaceHashes =
            new Dictionary<string, string>(StringComparer.Ordinal);
        static string _cachePath;

        /// <summary>
        /// Must run before Save, which does nothing while _cachePath is null.
        /// </summary>
        internal static void Init(string dir)
        {
            _cachePath = Path.Combine(dir, "InternalCache.cfg");
            Load();
        }

        /// <summary>
        /// True only when the name is known and its stored hash equals the new one; a null name
        /// never matches.
        /// </summary>
        internal static bool TryGetProp(string name, string hash)
            => name != null && PropHashes.TryGetValue(name, out string h) && h == hash;

        internal static bool TryGetSpace(string name, string hash)
            => name != null && SpaceHashes.TryGetValue(name, out string h) && h == hash;

        /// <summary>
        /// The last store for a name wins; a null name is ignored, so it never becomes a dictionary
        /// key.
        /// </summary>
        internal static void StoreProp(string name, string hash)
        { if (name != null) PropHashes[name] = hash; }

        internal static void StoreSpace(string name, string hash)
        { if (name != null) SpaceHashes[name] = hash; }

        /// <summary>
        /// Writes one PROP or SPACE child per entry, each holding name and hash values, the same
        /// shape Load reads back; errors are only logged.
        /// </summary>
        internal static void Save()
        {
            if (_cachePath == null) return;
            try
            {
                ConfigNode root = new ConfigNode("LOADFIX_INTERNAL_CACHE");
                foreach (KeyValuePair<string, string> kv in PropHashes)
                {
                    ConfigNode n = root.AddNode("PROP");
                    n.AddValue("name", kv.Key);
                    n.AddValue("hash", kv.Value);
                }
                foreach (KeyValuePair<string, string> kv in SpaceHashes)
                {
                    ConfigNode n = root.AddNode("SPACE");
                    n.AddValue("name", kv.Key);
                    n.AddValue("hash", kv.Value);
                }
                root.Save(_cachePath);
                LoadFixAddon.Log("Internal cache saved: " + PropHashes.Count + " props, " + SpaceHashes.Count + " spaces.");
            }
            catch (Exception e) { LoadFixAddon.LogWarn("InternalCache.Save: " + e.Message); }
        }

        /// <summary>
        /// Entries missing a name or hash are skipped, and a repeated name keeps the later one.
        /// This calls the hooked ConfigNode.Load, but the craft cache passes through any path not
        /// ending in .craft, so this .cfg is parsed normally.
        /// </summary>
        static void Load()
        {
            if (_cachePath == null || !File.Exists(_cachePath)) return;
            try
            {
                ConfigNode root = ConfigNode.Load(_cachePath);
                if (root == null) return;
                foreach (ConfigNode n in root.GetNodes("PROP"))
                {
                    string name = n.GetValue("name"), hash = n.GetValue("hash");
                    if (name != null && hash != null) PropHashes[name] = hash;
                }
                foreach (ConfigNode n in root.GetNodes("SPACE"))
                {
                    string name = n.GetValue("name"), hash = n.GetValue("hash");
                    if (name != null && hash != null) SpaceHashes[name] = hash;
                }
                LoadFixAddon.Log("Internal cache loaded: " + PropHashes.Count + " props, " + SpaceHashes.Count + " spaces.");
            }
            catch (Exception e) { LoadFixAddon.LogWarn("InternalCache.Load: " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // Logs post-compile timing and saves part-info cache.
    // ---------------------------------------------------------------
    [KSPAddon(KSPAddon.Startup.Instantly, once: true)]
    internal class PartLoadCompleteSaver : MonoBehaviour
    {
        /// <summary>
        /// DontDestroyOnLoad keeps this component, and its event subscription, alive across scene
        /// changes until the part loader finishes.
        /// </summary>
        void Awake()
        {
            DontDestroyOnLoad(this);
            GameEvents.OnPartLoaderLoaded.Add(OnPartLoaderLoaded);
        }

        /// <summary>
        /// Unsubscribing stops the static event from keeping a reference to a destroyed component.
        /// </summary>
        void OnDestroy() => GameEvents.OnPartLoaderLoaded.Remove(OnPartLoaderLoaded);

        /// <summary>
        /// Stats are logged first, then the hashes gathered this launch are written to disk.
        /// </summary>
        void OnPartLoaderLoaded()
        {
            LoadInternalPropPatch.LogStats();
            LoadInternalSpacePatch.LogStats();
            InternalCache.Save();
        }
    }
}
