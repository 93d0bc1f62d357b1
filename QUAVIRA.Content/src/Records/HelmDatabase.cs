/*
 * Reads a helm attachment file into a table where each model number owns 16 consecutive attachment
 * records, and looks one up by model number and helm index.
 */
using QUAVIRA.Core;

namespace QUAVIRA.Content.Records;

public sealed record HelmAttachment(Vec3 Position, Vec3 Rotation, Vec3 Scale, short HairStyle);

public sealed record HelmTable(IReadOnlyList<short> ModelNumbers, IReadOnlyList<HelmAttachment> Attachments)
{
    public const int HelmsPerModel = 16;

    /// <summary>
    /// Finds the model's position in ModelNumbers, using the first match, and indexes Attachments
    /// by that position times 16 plus the helm. Position 2 with helm 5 gives entry 37. Unknown
    /// models, or helms outside 0..15, return null.
    /// </summary>
    public HelmAttachment? Find(int modelNumber, int helm)
    {
        int model = ModelNumbers.ToList().IndexOf((short)modelNumber);
        return model < 0 || helm < 0 || helm >= HelmsPerModel
            ? null
            : Attachments[model * HelmsPerModel + helm];
    }
}

public static class HelmDatabase
{
    private const int ModelSlotCapacity = 128;
    /// <summary>
    /// The two header ints plus 128 two-byte model slots end at byte 264.
    /// </summary>
    private const int RecordsStart = 264;
    private const int RecordSize = 38;

    public static HelmTable Parse(ReadOnlyMemory<byte> file)
    {
        var reader = new ByteReader(file, "D6HELM.DAT");

        int count = reader.ReadInt32();
        int helms = reader.ReadInt32();
        if (helms != HelmTable.HelmsPerModel || count is < 0 or > ModelSlotCapacity)
            throw reader.Fail($"{count} models and {helms} helms per model is not a valid header");

        var models = FixedRecordFile.ReadInt16s(reader, ModelSlotCapacity);

        // Two models give 264 + 2 × 16 × 38 = 1480 bytes.
        int expected = RecordsStart + count * HelmTable.HelmsPerModel * RecordSize;
        if (file.Length != expected)
            throw reader.Fail($"size {file.Length} does not match {count} models ({expected})");

        var attachments = new HelmAttachment[count * HelmTable.HelmsPerModel];
        for (int n = 0; n < attachments.Length; n++)
        {
            attachments[n] = new HelmAttachment(
                Position: ReadVec3(reader),
                Rotation: ReadVec3(reader),
                Scale: ReadVec3(reader),
                HairStyle: reader.ReadInt16());
        }

        // Only the first count model slots are kept.
        return new HelmTable(models[..count], attachments);
    }

    private static Vec3 ReadVec3(ByteReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
