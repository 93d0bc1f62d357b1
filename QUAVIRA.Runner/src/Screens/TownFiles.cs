/*
 * Reads and writes shop stock and guild flag files for the town screens. Shop lists live in the
 * working archive, which must exist whenever they are used. The guild file is looked up first in
 * what this object has written, then through the saved callback, then in the game files. It is
 * written through the save callback, and every write is also kept in Written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Content.Saves;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

public sealed class TownFiles : IShopFiles
{
    public const string GuildFile = "GMINFO.DAT";

    readonly IGameFiles game;
    readonly Func<GameArchive?> working;
    readonly Func<string, byte[]?> saved;
    readonly Action<string, byte[]> save;
    readonly Dictionary<string, byte[]> _written = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, byte[]> Written => _written;

    public TownFiles(IGameFiles game, Func<GameArchive?> working, Func<string, byte[]?> saved,
        Action<string, byte[]> save)
    {
        this.game = game;
        this.working = working;
        this.saved = saved;
        this.save = save;
    }

    /// <summary>
    /// Nothing is loaded from or saved to outside storage, so guild data persists only in Written.
    /// </summary>
    public static TownFiles InMemory(IGameFiles game, Func<GameArchive?> working) =>
        new(game, working, _ => null, (_, _) => { });

    public bool Load(string name, ShopList list)
    {
        byte[]? data = Bytes(name);
        if (data == null)
            return false;
        ShopStockFile.Read(data, list, name);
        return true;
    }

    public void Save(string name, ShopList list) => Write(name, ShopStockFile.Write(list));

    public void ReadGuild(GuildFlags flags)
    {
        byte[]? data = Bytes(GuildFile);
        QUAVIRA.Content.Saves.GuildFile.Read(data, flags);
        // A missing guild file is read as null and the resulting flags are written back, so later
        // reads find it.
        if (data == null)
            WriteGuild(flags);
    }

    public void WriteGuild(GuildFlags flags) => Write(GuildFile, QUAVIRA.Content.Saves.GuildFile.Write(flags));

    void Write(string name, byte[] bytes)
    {
        _written[name] = bytes;
        if (name == GuildFile)
            save(name, bytes);
        else
            working()!.Set(name, bytes);
    }

    byte[]? Bytes(string name)
    {
        if (name == GuildFile)
        {
            if (_written.TryGetValue(name, out byte[]? written))
                return written;
            byte[]? ours = saved(name);
            if (ours != null)
                return ours;
            return game.Exists(name) ? game.Read(name) : null;
        }
        // Shop files are read from the working archive only, never from Written.
        return working()!.File(name)?.ToArray();
    }
}
