using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Runner.Menus;

/// <summary>What a menu says it wants done.</summary>
public enum MenuCommand
{
    None,
    Resume,
    NewGame,
    Continue,
    Save,
    Load,
    Settings,
    MainMenu,
    Quit,
    // The settings menu's tabs, row labels, decrease and increase arrows (and values): the
    // element commands its screen is built with, so a pick reads back as one of these.
    Tab = 10,
    Row = 11,
    Decrease = 12,
    Increase = 13,
    // The settings menu's buttons.
    Apply,
    Defaults,
    Back,
}

/// <summary>One line of a menu; a disabled line is drawn faded and cannot be picked.</summary>
public sealed record MenuItem(MenuCommand Command, string Label, bool Enabled = true);

/// <summary>
/// A menu of lines, one picked — the main and pause menus, and whatever list a
/// later one needs (settings is its own class).  Up and down move past the
/// lines you cannot use, and picking one does nothing.
/// </summary>
public sealed class ListMenu
{
    public ListMenu(string title, IReadOnlyList<MenuItem> items, MenuCommand backCommand = MenuCommand.None)
    {
        Title = title;
        Items = items;
        Selected = Math.Max(0, items.ToList().FindIndex(i => i.Enabled));
        Notice = "";
        this.backCommand = backCommand;
    }

    public string Title { get; }

    public IReadOnlyList<MenuItem> Items { get; }

    /// <summary>Which line the selection is on; a line you cannot use is never this.</summary>
    public int Selected { get; private set; }

    /// <summary>One line at the foot: what the last choice did.</summary>
    public string Notice { get; set; }

    public static ListMenu Main(bool canContinue, bool canStartNew, bool canLoad) => new(
        "Wizards & Warriors",
        [
            new MenuItem(MenuCommand.Continue, "Continue", canContinue),
            new MenuItem(MenuCommand.NewGame, "New game", canStartNew),
            new MenuItem(MenuCommand.Load, "Load", canLoad),
            new MenuItem(MenuCommand.Settings, "Settings"),
            new MenuItem(MenuCommand.Quit, "Quit"),
        ],
        MenuCommand.None);

    public static ListMenu InGame(bool canSave) => new(
        "Game paused",
        [
            new MenuItem(MenuCommand.Resume, "Resume"),
            new MenuItem(MenuCommand.Save, "Save", canSave),
            new MenuItem(MenuCommand.Load, "Load", canSave),
            new MenuItem(MenuCommand.Settings, "Settings"),
            new MenuItem(MenuCommand.MainMenu, "Quit to the main menu"),
        ],
        MenuCommand.Resume);

    private MenuCommand backCommand;

    /// <summary>
    /// One key; returns the command it picked, if any.  <see cref="MenuKey.Back"/>
    /// is what Escape does: <see cref="MenuCommand.Resume"/> in the game (leave
    /// the menu), <see cref="MenuCommand.None"/> on the main menu — which has
    /// nothing to go back to.
    /// </summary>
    public MenuCommand Press(MenuKey key)
    {
        switch (key)
        {
            case MenuKey.Up:
                Move(-1);
                return MenuCommand.None;
            case MenuKey.Down:
                Move(1);
                return MenuCommand.None;
            case MenuKey.Enter:
                return Items[Selected].Enabled ? Items[Selected].Command : MenuCommand.None;
            case MenuKey.Back:
                return backCommand;
            default:
                return MenuCommand.None;
        }
    }

    /// <summary>A pointer picking the line for this command; returns it if the line was there and usable.</summary>
    public MenuCommand Click(MenuCommand command)
    {
        int at = Items.ToList().FindIndex(i => i.Command == command);
        if (at < 0 || !Items[at].Enabled)
        {
            return MenuCommand.None;
        }
        Selected = at;
        return command;
    }

    private void Move(int step)
    {
        for (int i = 1; i <= Items.Count; i += 1)
        {
            int again = ((Selected + step * i) % Items.Count + Items.Count) % Items.Count;
            if (Items[again].Enabled)
            {
                Selected = again;
                return;
            }
        }
        // Nothing on the menu can be used; nothing to move to.
    }
}
