/*
 * Speeds up the editor's part search in two ways. It memoises PartMatchesSearch results per part
 * and term list, and it debounces the search field so a search runs only after typing pauses. Each
 * change to the field clears the memo and restarts a short realtime delay, after which the
 * categorizer's SearchStart is invoked by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace LoadFix
{
    [HarmonyPatch(typeof(PartCategorizer), "PartMatchesSearch")]
    internal static class PartMatchesSearchPatch
    {
        static readonly Dictionary<string, bool> Cache =
            new Dictionary<string, bool>(4096, StringComparer.Ordinal);

        static bool Prefix(AvailablePart part, string[] terms, ref bool __result)
        {
            if (part == null || terms == null || terms.Length == 0) return true;
            // The key is the part name followed by each term, each term preceded by a NUL
            // character, so part tank with terms fuel and xl and part tank with the single term
            // fuelxl get different keys.
            string key = BuildKey(part.name, terms);
            if (Cache.TryGetValue(key, out bool cached)) { __result = cached; return false; }
            return true;
        }

        /// <summary>
        /// Harmony runs this after cache hits too, where it stores the same value again.
        /// </summary>
        static void Postfix(AvailablePart part, string[] terms, bool __result)
        {
            if (part == null || terms == null || terms.Length == 0) return;
            Cache[BuildKey(part.name, terms)] = __result;
        }

        internal static void Clear() => Cache.Clear();

        static string BuildKey(string partName, string[] terms)
        {
            var sb = new System.Text.StringBuilder(partName.Length + terms.Length * 8);
            sb.Append(partName);
            foreach (string t in terms) { sb.Append('\0'); sb.Append(t); }
            return sb.ToString();
        }
    }

    [HarmonyPatch(typeof(PartCategorizer), "SearchField_OnValueChange")]
    internal static class SearchDebouncePatch
    {
        /// <summary>
        /// Null when no method of that name exists, in which case the delayed search never runs.
        /// </summary>
        static readonly MethodInfo SearchStartMethod =
            typeof(PartCategorizer).GetMethod("SearchStart",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        const float DebounceSeconds = 0.15f;

        static PartCategorizer _instance;
        static float _lastChange;
        static Coroutine _debounce;

        /// <summary>
        /// Returning false replaces the original handler completely; the typed string is not passed
        /// on, since SearchStart is called without arguments.
        /// </summary>
        static bool Prefix(PartCategorizer __instance, string s)
        {
            PartMatchesSearchPatch.Clear();
            _instance = __instance;
            _lastChange = Time.realtimeSinceStartup;
            // Stopping the previous routine leaves only the newest change's timer running.
            if (_debounce != null) __instance.StopCoroutine(_debounce);
            _debounce = __instance.StartCoroutine(DebounceRoutine());
            return false;
        }

        static System.Collections.IEnumerator DebounceRoutine()
        {
            yield return new WaitForSecondsRealtime(DebounceSeconds);
            // The 0.01 s slack allows for the wait ending slightly early; SearchStart runs only if
            // no newer change arrived during the wait.
            if (_instance != null && SearchStartMethod != null &&
                Time.realtimeSinceStartup - _lastChange >= DebounceSeconds - 0.01f)
                SearchStartMethod.Invoke(_instance, null);
            _debounce = null;
        }
    }
}
