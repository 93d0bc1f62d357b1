/*
 * Gives each entity in a loaded level its d6 keys as optional numbers without requiring any of
 * them. A missing key becomes null, and a malformed value is read leniently, like C's atoi or
 * strtod, instead of failing. Read maps the entities in order through Keys, which reads integers
 * through Atoi and floats through Strtod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Content.Bsp
{
    /// <summary>
    /// Reads the level's entity lump as raw per-entity keys. Values are atoi/strtod-style.
    /// </summary>
    public static class BspEntityKeysReader
    {
        /// <summary>
        /// Returns one key set per entity, in the level's entity order.
        /// </summary>
        public static IReadOnlyList<BspEntityKeys> Read(BspLevel level)
        {
            List<BspEntityKeys> keys = new();
            keys.AddRange(level.Entities.Select(e => Keys(e.Properties)));
            return keys.AsReadOnly();
        }

        static BspEntityKeys Keys(IReadOnlyDictionary<string, string> p)
        {
            // The first character is dropped before Atoi, so "*12" gives 12; an empty model value
            // gives 0 and a missing one gives null.
            int? model = p.TryGetValue("model", out string? m) ? Atoi(m.Length > 0 ? m[1..] : "") : null;
            return new BspEntityKeys(
                model,
                Int(p, "d6type"),
                Int(p, "d6axis"),
                Float(p, "d6maxmove"),
                Int(p, "d6entid"),
                Int(p, "d6flags"),
                Float(p, "d6rotx"),
                Float(p, "d6roty"),
                Float(p, "d6rotz"));
        }

        static int? Int(IReadOnlyDictionary<string, string> p, string key) =>
            p.TryGetValue(key, out string? s) ? Atoi(s) : null;

        static float? Float(IReadOnlyDictionary<string, string> p, string key) =>
            p.TryGetValue(key, out string? s) ? (float)Strtod(s) : (float?)null;

        /// <summary>C atoi: leading whitespace, optional sign, leading digits; 0 when none.</summary>
        static int Atoi(string s)
        {
            // Example: "  -42abc" skips the two spaces, takes "-42", stops at 'a' and gives -42; a
            // lone sign, or a digit run too large for int, fails TryParse and gives 0.
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            int start = i;
            if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
            while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
            return int.TryParse(s.AsSpan(start, i - start), NumberStyles.AllowLeadingSign,
                       CultureInfo.InvariantCulture, out int value)
                ? value
                : 0;
        }

        /// <summary>C strtod: leading whitespace, then the longest parsable prefix; 0 when none.</summary>
        static double Strtod(string s)
        {
            s = s.TrimStart();
            // Shortens the candidate from the end until it parses, so "1.5e" fails and then "1.5"
            // gives 1.5; an empty or all-whitespace string skips the loop and returns 0.
            for (int len = s.Length; len > 0; len--)
                if (double.TryParse(s.AsSpan(0, len), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double value))
                    return value;
            return 0;
        }
    }
}
