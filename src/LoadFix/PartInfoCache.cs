using HarmonyLib;
using UnityEngine;

namespace LoadFix
{
    // ─────────────────────────────────────────────────────────────────────────
    // Part-info cache: FNV-1a hash of a ConfigNode's text, used to track
    // internal prop and space definitions between launches.
    // ─────────────────────────────────────────────────────────────────────────

    internal static class PartInfoCache
    {
        internal static string HashConfig(ConfigNode node)
        {
            if (node == null) return "";
            // 64-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed whole rather than
            // byte by byte, and "x16" always gives 16 zero-padded hex digits.
            ulong h = 14695981039346656037ul;
            string s = node.ToString();
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i]; h *= 1099511628211ul;
            }
            return h.ToString("x16");
        }
    }
}
