using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace QUAVIRA.Content.Bsp
{
    /// <summary>Parses the entity lump's textual grammar (a sequence of { "key" "value" } blocks).</summary>
    internal static class BspEntityParser
    {
        public static (IReadOnlyList<BspEntity> Entities, IReadOnlyList<BspLightEntity> Lights,
            IReadOnlyList<BspDoorEntity> Doors) Parse(string text)
        {
            List<BspEntity> all = new();
            List<BspLightEntity> lights = new();
            List<BspDoorEntity> doors = new();

            List<string> tokens = Tokenize(text);
            int i = 0;
            // Each pass consumes one block: an opening brace, key/value token pairs, then a
            // closing brace.
            while (i < tokens.Count)
            {
                if (tokens[i] != "{")
                    throw new ContentFormatException($"BSP entities: expected an opening brace, found '{tokens[i]}'");
                i++;
                Dictionary<string, string> props = new();
                while (i < tokens.Count && tokens[i] != "}")
                {
                    // Only a key that is the last token is caught here; any other following token,
                    // even a closing brace, becomes its value.
                    if (i + 1 >= tokens.Count)
                        throw new ContentFormatException("BSP entities: key without value");
                    // A key repeated within one block keeps its last value.
                    props[tokens[i]] = tokens[i + 1];
                    i += 2;
                }
                if (i >= tokens.Count)
                    throw new ContentFormatException("BSP entities: block not closed");
                i++; // the closing brace

                // A block without classname gets an empty class name and lands only in the full
                // list.
                BspEntity entity = new(props.GetValueOrDefault("classname", ""), props);
                all.Add(entity);
                switch (entity.ClassName)
                {
                    case "light":
                        lights.Add(ToLight(props));
                        break;
                    case "func_door":
                        doors.Add(ToDoor(props));
                        break;
                }
            }

            return (all, lights, doors);
        }

        static List<string> Tokenize(string text)
        {
            List<string> tokens = new();
            // Scans the text once; a quoted string runs to the next double quote with no escapes,
            // so braces inside quotes stay part of the string.
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (c is '{' or '}')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    if (end < 0)
                        throw new ContentFormatException("BSP entities: unterminated string");
                    tokens.Add(text[(i + 1)..end]);
                    i = end + 1;
                }
                else if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else
                {
                    // Anything outside quotes other than braces and whitespace, such as a bare
                    // word, is rejected.
                    throw new ContentFormatException($"BSP entities: unexpected character '{c}'");
                }
            }
            return tokens;
        }

        static BspLightEntity ToLight(Dictionary<string, string> p)
        {
            // The origin must hold exactly three numbers, e.g. "64 -32 128" gives (64, -32, 128);
            // repeated spaces are skipped.
            string[] o = Required(p, "origin").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (o.Length != 3)
                throw new ContentFormatException("BSP entities: light origin needs 3 numbers");
            return new BspLightEntity(
                new Vector3(Float(o[0]), Float(o[1]), Float(o[2])),
                Int(p, "d6light"),
                Int(p, "d6entid"));
        }

        static BspDoorEntity ToDoor(Dictionary<string, string> p)
        {
            // Brush models are referenced as "*n".
            string model = Required(p, "model");
            if (!model.StartsWith('*'))
                throw new ContentFormatException($"BSP entities: door model '{model}' is not '*n'");
            // The digits after '*' give the model index, e.g. "*3" gives 3; d6maxmove must be a
            // number and the other d6 keys read here must be integers.
            return new BspDoorEntity(
                int.Parse(model.AsSpan(1), CultureInfo.InvariantCulture),
                (BspDoorKind)Int(p, "d6type"),
                Int(p, "d6axis"),
                Float(Required(p, "d6maxmove")),
                Int(p, "d6rotx"),
                Int(p, "d6roty"),
                Int(p, "d6rotz"),
                Int(p, "d6flags"),
                Int(p, "d6entid"),
                p.GetValueOrDefault("d6string")!);
        }

        static string Required(Dictionary<string, string> p, string key) =>
            p.TryGetValue(key, out string? v) ? v : throw new ContentFormatException($"BSP entities: missing key '{key}'");

        /// <summary>
        /// NumberStyles.Integer allows only surrounding whitespace and a sign, so "12abc" throws
        /// here, whereas Atoi in the keys reader gives 12.
        /// </summary>
        static int Int(Dictionary<string, string> p, string key) =>
            int.TryParse(Required(p, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                ? v
                : throw new ContentFormatException($"BSP entities: '{key}' is not an integer");

        /// <summary>
        /// Invariant culture without thousands separators, so "1,5" throws.
        /// </summary>
        static float Float(string s) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v
                : throw new ContentFormatException($"BSP entities: '{s}' is not a number");
    }
}
