namespace QUAVIRA.Core.Encounters
    {
    // One row of the companion table: the percent an encounter rolls for a
    // companion, the kind the first roll names, and the kind the second roll
    // names.
    public readonly record struct EncounterCompanions(short Percent, short Kind, short OtherKind);
}
