using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Records;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// One attachment hung on a member: the item's model, the place it hangs at and its fit on the body.
/// </summary>
/// <param name="Model">The attachment's model file, under <c>models/item/</c>.</param>
/// <param name="Place">The body's place it hangs at.</param>
/// <param name="Fit">The attachment's cut and pose on the body: the helm's record, or none.</param>
public sealed record HungItem(string Model, int Place, SceneFit Fit);

/// <summary>
/// How a member looks: the costume's model name, the model file, the body's polygon groups in state zero and the attachments
/// hung on the body.
/// </summary>
/// <param name="Model">The costume's model name, the file with the overlays the appearance chose.</param>
/// <param name="File">The model file's path, under <c>models/</c>.</param>
/// <param name="HiddenGroups">A bit for each of the body's first 32 polygon groups whose state is zero.</param>
/// <param name="Hung">The attachments hung on the body, in the order the member hangs them.</param>
public sealed record MemberLook(string Model, string File, uint HiddenGroups, IReadOnlyList<HungItem> Hung);

/// <summary>
/// Works out a member's appearance from the game's files: the model file the member's sheet names, robed or not, the
/// attachments the member's equipment hangs on the body, each helm's fit from the helm records, and the polygon groups left
/// in state zero. A member whose sheet names no model gets none.
/// </summary>
public sealed class MemberDress(IGameFiles files)
{
    /// <summary>The models folder, and the folders under it for people, monsters and items.</summary>
    const string ModelRoot = "models/", PcFolder = "pc/", MonsterFolder = "monster/", ItemFolder = "item/";

    /// <summary>The game's executable, which holds the model name tables, and the helm records' file.</summary>
    const string ExeName = "deep6.exe", HelmFile = "D6HELM.DAT";

    /// <summary>Models already read, by their file's name: <c>null</c> when there is none.</summary>
    readonly Dictionary<string, Model?> _models = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The model name tables, read once.</summary>
    ModelNameTables? _names;

    /// <summary>The helm records, read once.</summary>
    HelmTable? _helms;

    /// <summary>
    /// This is set before reading, so a read that throws is never tried again and leaves its table
    /// null.
    /// </summary>
    bool _read;

    /// <summary>
    /// A member's look: the model file, the costume's name, the attachments and the polygon groups left in state zero, or
    /// <c>null</c> when the member has no model number or its model cannot be read.
    /// </summary>
    public MemberLook? Of(PartyMember member, IReadOnlyList<ItemKind> kinds)
    {
        Read();
        // A missing model number, file or readable model each give no look.
        if (ModelNumber(member) is not { } number || File(member, number, kinds) is not { } name || Model(name) is not { } model)
            return null;
        // The list handed on always holds at least 318 kinds. Padding entries are default kinds,
        // and a list of 318 or more is used as it is.
        IReadOnlyList<ItemKind> look = kinds.Count is > 317 ? kinds : [.. kinds, .. Enumerable.Range(0, 318 - kinds.Count).Select(_ => new ItemKind())];
        Recorder recorder = new(this, model, number, look);
        new MemberCostume(look, new MonsterAppearance(new CreatureTable(), recorder), recorder).Dress(member, 0, 0);
        uint hidden = 0u;
        byte[] groups = recorder.Body.PolygonGroups;
        // Only the first 32 groups fit in the mask, and any groups beyond that are left out.
        for (int group = 0; group < groups.Length && group < 32; group++)
            hidden |= (uint)(groups[group] == 0 ? 1 << group : 0);
        return new(ModelCostume.Name(name, recorder.Overlays), name, hidden, recorder.Hung);
    }

    /// <summary>The model file a member would be dressed in, or <c>null</c> when the member has no model number.</summary>
    public string? ModelFile(PartyMember member, IReadOnlyList<ItemKind> kinds)
    {
        Read();
        return ModelNumber(member) is { } number ? File(member, number, kinds) : null;
    }

    /// <summary>The model number a member is made of, their sheet's, <c>null</c> when the table names no file for it.</summary>
    int? ModelNumber(PartyMember member)
    {
        int sheet = MemberForms.SheetModel(member);
        // A negative sheet, one past the table, or an empty file name all count as no model.
        return _names is not null && sheet >= 0 && sheet < _names.Monsters.Count && _names.Monsters[sheet].Model.FileName.Length > 0 ? sheet : null;
    }

    /// <summary>The file a model number opens: a monster's under the monsters' folder, a person's under the people's, the robe's file when robed.</summary>
    string File(PartyMember member, int number, IReadOnlyList<ItemKind> kinds)
    {
        string file = _names!.Monsters[number].Model.FileName;
        // Numbers from 17 up are monsters and never robed. Lower numbers are people, who may take
        // the robe's file.
        if (number >= 17)
            return ModelRoot + MonsterFolder + file;
        return ModelRoot + PcFolder + (MemberForms.InRobes(member, kinds) ? ModelNameTables.RobeFile(file) : file);
    }

    /// <summary>
    /// Reads the model name tables out of the game's executable and the helm records out of their file, once.
    /// </summary>
    void Read()
    {
        if (_read)
            return;
        _read = true;
        // Without the executable there are no names, so no member gets a model. Without the helm
        // file, helms keep no fit.
        _names = files.Exists(ExeName) ? ModelNameTablesReader.Read(ExeImage.Open(files.Read(ExeName))) : null;
        _helms = files.Exists(HelmFile) ? HelmDatabase.Parse(files.Read(HelmFile)) : null;
    }

    /// <summary>The model a file holds, read once: <c>null</c> when the file is not there, or not a model.</summary>
    public Model? Model(string file)
    {
        // Absent and unreadable files are cached as null, so they are not read again. Names match
        // regardless of case.
        if (!_models.TryGetValue(file, out Model? model))
        {
            try
            {
                model = files.Exists(file) ? ModelReader.Parse(files.Read(file)) : null;
            }
            catch (ContentFormatException)
            {
                // Only a format error is caught and cached. Any other error reaches the caller and
                // leaves nothing cached.
                model = null;
            }
            _models[file] = model;
        }
        return model;
    }

    /// <summary>
    /// Records an appearance's calls: the body's polygon groups, the overlays chosen, the attachments hung, and the helm's
    /// cut and pose taken from its record, with the record's hair style given back.
    /// </summary>
    private sealed class Recorder(MemberDress dress, Model model, int number, IReadOnlyList<ItemKind> kinds) : ICostumeSeams, IAppearanceSeams
    {
        /// <summary>The place a helm hangs at.</summary>
        const int HelmPlace = 8;

        /// <summary>The body, with a polygon group for each of the model's first part's groups.</summary>
        public WorldObject Body { get; } = Made(model);

        /// <summary>The overlays the appearance chose, in that order.</summary>
        public List<int> Overlays { get; } = [];

        /// <summary>The attachments hung on the body and not freed since, in the order the member hangs them.</summary>
        public List<HungItem> Hung { get; } = [];

        /// <summary>A body with the model's first part's polygon groups.</summary>
        static WorldObject Made(Model model)
        {
            WorldObject body = new();
            // The model must have at least one part.
            body.CreatePolygonGroups(model.Parts[0].GroupCount);
            return body;
        }

        /// <summary>
        /// Every monster number gets the one body being recorded.
        /// </summary>
        public WorldObject? BodyOf(int mon) => Body;

        /// <summary>Drops every attachment hung so far.</summary>
        public void FreeAttachments(int mon) => Hung.Clear();

        /// <summary>Hangs the item's model at the place, a helm replacing the one before; an item without a model hangs nothing.</summary>
        public void HangItem(int mon, int place, int item)
        {
            // The names table is present here, because Of builds a recorder only after a model
            // number was found.
            IReadOnlyList<ModelNameEntry> names = dress._names!.Items;
            if (place is HelmPlace)
                Hung.RemoveAll(h => h.Place is HelmPlace);
            // Item numbers outside the kinds, and model numbers outside the names or with no file,
            // hang nothing.
            if (item >= 0 && item < kinds.Count && kinds[item].Model is var hung && hung >= 0 && hung < names.Count && names[hung].FileName.Length > 0)
                Hung.Add(new("models/item/" + names[hung].FileName, place, SceneFit.None));
        }

        /// <summary>Drops the overlays chosen so far.</summary>
        public void ResetTextures(int slot) => Overlays.Clear();

        public short? FitHelm(WorldObject body, int member, int helm)
        {
            // With no helm file or no matching record, there is no fit and no hair style.
            if (dress._helms?.Find(number, helm) is not { } record)
                return null;
            // HangItem keeps at most one helm, so the last one found is the only one.
            if (Hung.FindLastIndex(h => h.Place is HelmPlace) is var at && at >= 0)
                Hung[at] = Hung[at] with { Fit = HelmFit.Of(record) };
            return record.HairStyle;
        }

        /// <summary>The eyes, as the creatures' own appearance sets them.</summary>
        public void Eyes(WorldObject body, int frame) =>
            new MonsterAppearance(new CreatureTable(), this).Eyes(body, frame);

        public void AddOverlay(int slot, int overlay) => Overlays.Add(overlay);

        public void DoneOverlays(int slot) { }

        public int PolygonGroups(WorldObject body) => body.PolygonGroups.Length;

        /// <summary>
        /// A true flag sets state 1. False sets 0, which Of counts as hidden.
        /// </summary>
        public void HidePolygons(WorldObject body, int group, bool flag) => body.SetPolygonGroup(group, (byte)(flag ? 1 : 0));

        /// <summary>Only reached by a costume that would cast a shadow, which a member's has none.</summary>
        public short TemplateShadow(int mon) => throw new NotSupportedException("a member's costume asks no template");

        public short TemplateModel(int mon) => throw new NotSupportedException("a member's costume asks no template");

        public void SetShadowTexture(int texture) => throw new NotSupportedException("a member's costume makes no shadow");
    }
}
