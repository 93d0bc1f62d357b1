/*
 * Writes mode and tab caption texts from the string table under keys built with invariant-culture
 * numbers.
 */
using System.Collections.Generic;

using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

static class TagValues
{
    const int Modes = 4600, Specials = 4650, Tabs = 8193, Balls = 8, SpecialBall = 6, TabCount = 6;
    
    public static void AddModes(StringTable s, int special, Dictionary<string, string> texts)
    {
        // Mode 6 takes a special caption when one is given, so special 3 reads string 4653;
        // otherwise mode 6 reads 4606.
        for (int mode = 0; mode < 8; mode++)
            texts["Mode:" + N(mode) + ".tag"] =
                s.Text(mode == SpecialBall && special >= 0 ? Specials + special : Modes + mode);
    }
    
    public static void AddTabs(StringTable s, Dictionary<string, string> texts)
    {
        for (int tab = 0; tab < TabCount; tab++)
        {
            // The Tab and Book keys share each caption.
            texts["Tab:" + N(tab) + ".tag"] = s.Text(Tabs + tab);
            texts["Book:" + N(tab) + ".tag"] = s.Text(Tabs + tab);
        }
    }
    
    /// <summary>
    /// Invariant culture keeps the keys free of locale-specific digits.
    /// </summary>
    static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
