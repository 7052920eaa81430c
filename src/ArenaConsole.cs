/*
 * Keeps the arena's console commands and puts them on the game's command console, building them
 * again whenever a new console instance appears. Add only stores an entry; ArenaPlugin.Update
 * calls Tick each frame, which builds each stored name once per console.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix;

/// <summary>The arena's console commands, added again to each new command console.</summary>
internal static class ArenaConsole
{
    /// <summary>
    /// The console the done set refers to.
    /// </summary>
    private static CommandConsole console;
    private static readonly Dictionary<string, Entry> commands = new Dictionary<string, Entry>();
    /// <summary>
    /// Names already built on the current console; it is cleared when the console changes.
    /// </summary>
    private static readonly HashSet<string> done = new HashSet<string>();

    private class Entry
    {
        public Action<string[]> run;
        public string desc;
        public Func<int, IReadOnlyList<string>> args;
    }

    public static void Add(string name, Action<string[]> run, string desc = null, Func<int, IReadOnlyList<string>> args = null)
    {
        // The stored action logs each call, and it turns an exception into a log error and a
        // console message instead of letting it escape.
        commands[name] = new Entry
        {
            run = a =>
            {
                ArenaPlugin.Log.LogInfo("> " + name + " " + string.Join(" ", a));
                try { run(a); }
                catch (Exception e)
                {
                    ArenaPlugin.Log.LogError($"{name}: {e}");
                    CommandConsole.Log(name + " failed: " + e.Message);
                }
            },
            desc = desc,
            args = args
        };
    }

    public static void Tick()
    {
        if (CommandConsole.instance == null) return;
        if (CommandConsole.instance != console)
        {
            console = CommandConsole.instance;
            done.Clear();
        }
        foreach (var pair in commands)
        {
            // Add returns false for a name already built, so each command is built once per
            // console.
            if (!done.Add(pair.Key)) continue;
            Entry entry = pair.Value;
            CommandConsole.CommandBuilder builder = CommandConsole.BuildCommand(pair.Key, entry.run).NotCheat();
            if (entry.desc != null) builder.Description(entry.desc);
            if (entry.args != null)
                builder.AutocompleteCustom(ac =>
                {
                    // The completion list depends on which argument is being typed; a null list
                    // offers nothing.
                    IReadOnlyList<string> list = entry.args(ac.activeArg);
                    if (list != null) ac.FromArray(list);
                });
            ArenaPlugin.Log.LogInfo("console: added '" + pair.Key + "'");
        }
    }
}
