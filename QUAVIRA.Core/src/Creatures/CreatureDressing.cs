namespace QUAVIRA.Core.Creatures;

/// <summary>
/// Puts a body's face and hair on once its model is in the world (the 0x004326F0 group).
/// </summary>
public static class CreatureDressing
{
    private const int ShutEyes = 5; // The piece that shuts the eyes.
    private const int HelmedHairFirst = 0; // Helmed and in clans 6..8: piece 0, then the helm's own hair.
    private const int PlainHair = 4;
    private const int HoodHair = 2;
    private const int OverlayHair = 1;
    private const int HoodUnderHelm = 1; // A hood under a helm.
    private const int ClanSevenGroup = 3; // Clan 7 has its own covered-hair group.
    public const int BareHelmHair = 2;
    private const int ClanSeven = 7;
    private const byte EyesBit = 0x10;
    
    private const byte HairBit = 1;
    private const byte HoodBit = 2;

    /// <summary>
    /// Shuts the eyes if the body's kind flags ask for it, then shows the hair and hood the
    /// body's own flags ask for. Call after <c>WorldObjects.Add</c>.
    /// </summary>
    /// <param name="seams">The glue that shows pieces and groups.</param>
    /// <param name="helmed">Whether the body wears a helm.</param>
    /// <param name="helmHair">The helm's own hair piece.</param>
    public static void Look(IBodyLookSeams seams, int mon, CreatureLook look,
        bool helmed, int helmHair)
    {
        // The eyes are handled apart from the hair flags, so they shut even on a body showing no
        // hair.
        if ((look.KindFlags & EyesBit) != 0)
        {
            seams.Eyes(mon, ShutEyes);
        }
        if ((look.HairFlags & 3) == 0) // Neither the hair piece nor the hood of it.
        {
            return;
        }
        bool hood = (look.HairFlags & HoodBit) != 0;
        short clan = look.Clan;

        // Clans 6..8 ignore the hood bit and the overlay. A helmed body shows piece 0 and then the
        // helm's hair, and an unhelmed clan 7 body also shows its own group.
        if (clan is >= 6 and <= 8) // Clans 6..8: up under the hood or under the helm.
        {
            if (helmed)
            {
                seams.Hair(mon, HelmedHairFirst);
                seams.Hair(mon, helmHair);
            }
            else
            {
                seams.Hair(mon, PlainHair);
                if (clan == ClanSeven)
                {
                    seams.ShowGroup(mon, ClanSevenGroup);
                }
            }
            return;
        }
        // For the other clans, an overlay wins over both the hood and the helm.
        if (look.HairOverlay != 0)
        {
            seams.Hair(mon, OverlayHair);
            return;
        }
        if (helmed)
        {
            // Under a helm, the hood replaces the helm's own hair piece.
            seams.Hair(mon, hood ? HoodUnderHelm : helmHair);
            return;
        }
        seams.Hair(mon, hood ? HoodHair : PlainHair);
    }
}
