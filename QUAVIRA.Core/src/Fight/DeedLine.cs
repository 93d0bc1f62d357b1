namespace QUAVIRA.Core.Fight;

/// <summary>The members-mode deed ladder's verdict lines, decoded from Win32 1.13
/// (wwdiff 37bf/SPEAKING.CPP):
/// the stealing branch's three refusal texts (1462/1448/1455 — spakling.8dd02, packaged text_array.TXT
/// SPEAKING.CPP events); the per-line Kind.112 sounds (1194/1193/1194, not used here); the success line
/// (1431, IMessageServices.ForTheft with the victim's name) and its noticed variant (1432, SLEEP=2 ..
/// AFRAID=16) the 95aaa block fires at steal victims; the faint line (1523) of the 95aa8
/// "You can't hide when there is a lot of moving and fighting going on" predicate (0x9535f last false —
/// PlayerIsSafeToHide); the ordered-hide attempt's failure text (0x0a14d at TryHide's 0x0007e368, previously this section's "273"
/// mis-read of the text-pointer table's local slot 273 = svrinfo 0x111 = protocol 4369 = 1521, now per the
/// dereference chain).</summary>
public enum DeedLine { Stealing, StealVictimBusy, StealVictimDown, StealOutOfReach, StolenFromMember, StealNoticed, StealFailed, Hidden, HideFailed }
