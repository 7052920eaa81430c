using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// Arena commands in the game's own developer console. They are added again whenever a new
    /// console instance turns up.
    /// </summary>
    internal static class ArenaConsole
    {
        /// <summary>
        /// One registered command: its wrapped action, optional help text and argument completion
        /// source.
        /// </summary>
        class Entry
        {
            public Action<string[]> run;
            public string desc;
            public Func<int, IReadOnlyList<string>> args;
        }

        static readonly Dictionary<string, Entry> commands = new Dictionary<string, Entry>();
        static readonly HashSet<string> done = new HashSet<string>();
        static CommandConsole console;

        /// <summary>Registers a command the user can run; it is added as a non-cheat command.
        /// args gives the completions for the argument being typed.</summary>
        public static void Add(string name, Action<string[]> run, string desc = null,
                               Func<int, IReadOnlyList<string>> args = null)
        {
            // Re-adding a name replaces the earlier entry; the wrapper logs each call and turns a
            // thrown exception into a console message instead of letting it escape.
            commands[name] = new Entry
            {
                run = a =>
                {
                    ArenaPlugin.Log.LogInfo($"> {name} {string.Join(" ", a)}");
                    try { run(a); }
                    catch (Exception ex) { ArenaPlugin.Log.LogError($"{name}: {ex}"); CommandConsole.Log($"{name} failed: {ex.Message}"); }
                },
                desc = desc,
                args = args,
            };
        }

        /// <summary>Adds the commands not yet in the current console, starting over when the
        /// console instance changes.</summary>
        public static void Tick()
        {
            if (CommandConsole.instance == null)
                return;
            // A new console instance has none of the commands, so the done set is cleared and all
            // of them are added again.
            if (CommandConsole.instance != console)
            {
                console = CommandConsole.instance;
                done.Clear();
            }
            foreach (var kv in commands)
            {
                // done holds the names already added to this console, so each command is built
                // once per instance and ones registered later still get added.
                if (!done.Add(kv.Key))
                    continue;
                var e = kv.Value;
                var builder = CommandConsole.BuildCommand(kv.Key, e.run).NotCheat();
                if (e.desc != null)
                    builder.Description(e.desc);
                if (e.args != null)
                    builder.AutocompleteCustom(ac => { var l = e.args(ac.activeArg); if (l != null) ac.FromArray(l); });
                ArenaPlugin.Log.LogInfo($"console: added '{kv.Key}'");
            }
        }
    }
}
