using System;
using System.Collections.Generic;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// The save-screen row of a save file: the version word, the word at 12
/// that locates the description, the date after it, up to six members'
/// names and subtitles, and the map picture that follows them.
/// </summary>
public static class SaveSlotReader {
  /// <summary>ORIGINAL/QUESTS.H's version stamp.</summary>
  private const int FormatVersion = 320;

  private const int HeaderBytes = 84;
  private const int SummaryWord = 3;

  private const int DescriptionBytes = 80;
  private const int DateBytes = 64;
  private const int NameBytes = 16;
  private const int StateBytes = 16;
  private const int Members = 6;

  /// <summary>
  /// Returns null for a file under 84 bytes (21 words), a version other than 320, or a description
  /// offset that does not fit.
  /// </summary>
  public static SaveSlot? Read(ReadOnlyMemory<byte> file) {
    if (file.Length < HeaderBytes) return null;
    var head = new ByteReader(file, "save header");
    if (head.ReadInt32() != FormatVersion) return null;
    head.Seek(SummaryWord * 4);
    int at = head.ReadInt32();
    // There must be room past the header for 80 + 64 bytes of text and the 4-byte count.
    if (at < HeaderBytes || at + DescriptionBytes + DateBytes + 4 > file.Length) return null;

    head.Seek(at);
    string description = head.ReadFixedString(DescriptionBytes);
    string dateText = head.ReadFixedString(DateBytes);
    int residents = head.ReadInt32();
    var roster = new List<(string, string)>();
    // Reading stops at six members, at the stored count, or when the next 32-byte pair would run
    // past the end.
    for (int i = 0; i < Members && i < residents && head.Position + NameBytes + StateBytes <= file.Length; i++) {
      roster.Add((head.ReadFixedString(NameBytes), head.ReadFixedString(StateBytes)));
    }

    int mapAt = head.Position;
    var map = new ushort[PictureWidth * PictureHeight];
    // The picture is 136 × 111 ushorts, 30192 bytes. It is attached only when the file holds all
    // of it.
    if (mapAt + map.Length * 2 <= file.Length) {
      head.Seek(mapAt);
      for (int i = 0; i < map.Length; i++) map[i] = head.ReadUInt16();
      return new SaveSlot(description, dateText, roster) { Picture = map };
    }
    return new SaveSlot(description, dateText, roster);
  }

  /// <summary>The Look at the Map picture's size.</summary>
  public const int PictureWidth = 136, PictureHeight = 111;
}
