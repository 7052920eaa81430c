// Stand-in for the game: the developer command console (typed line -> command name + arguments).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CommandConsole : MonoBehaviour
{
    public class AutocompleteContext
    {
        public int activeArg;
        public string[] args = new string[0];
        public List<string> options = new List<string>();
        public void FromArray(IEnumerable<string> values)
        {
            if (values != null) options.AddRange(values);
        }
    }

    public class Command
    {
        public string name;
        public Action<string[]> action;
        public string description = "";
        public bool cheat = true;
        public Action<AutocompleteContext> autocomplete;
    }

    public class CommandBuilder
    {
        internal readonly Command command;
        internal CommandBuilder(Command c) { command = c; }
        public CommandBuilder NotCheat() { command.cheat = false; return this; }
        public CommandBuilder Description(string description) { command.description = description ?? ""; return this; }
        public CommandBuilder AutocompleteCustom(Action<AutocompleteContext> autocomplete) { command.autocomplete = autocomplete; return this; }
    }

    public static CommandConsole instance;
    public bool cheatsEnabled = true;
    public bool visible;
    private readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    public static readonly List<string> history = new List<string>();

    public void Awake()
    {
        instance = this;
        GameCommands.AddTo(this);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static void Log(string message)
    {
        Debug.Log("[Console] " + message);
    }

    public static bool IsConsoleVisible() => instance != null && instance.visible;

    /// <summary>Registers a command on the current console at once; the builder only sets details.</summary>
    public static CommandBuilder BuildCommand(string name, Action<string[]> action)
    {
        var c = new Command { name = name, action = action };
        if (instance != null) instance.commands[name] = c;
        return new CommandBuilder(c);
    }

    public bool HasCommand(string name) => name != null && commands.ContainsKey(name);
    public IEnumerable<string> GetCommandNames() => commands.Keys.OrderBy(k => k);
    public Command GetCommand(string name) => name != null && commands.TryGetValue(name, out var c) ? c : null;

    /// <summary>The suggestions the command gives for argument `activeArg` (its autocomplete).</summary>
    public static List<string> Complete(string command, int activeArg)
    {
        var c = instance?.GetCommand(command);
        var ctx = new AutocompleteContext { activeArg = activeArg };
        c?.autocomplete?.Invoke(ctx);
        return ctx.options;
    }

    /// <summary>Splits a typed line into the command and its arguments (quotes keep spaces) and runs it.</summary>
    public static void Run(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        if (instance == null) { Log("No console."); return; }
        history.Add(line);
        var parts = Split(line);
        if (parts.Count == 0) return;
        instance.Execute(parts[0], parts.Skip(1).ToArray());
    }

    public void Execute(string name, string[] args)
    {
        if (!commands.TryGetValue(name, out var c))
        {
            Log("Unknown command: " + name);
            return;
        }
        if (c.cheat && !cheatsEnabled) { Log("Cheats are off: " + name); return; }
        try { c.action?.Invoke(args ?? new string[0]); }
        catch (Exception e) { Log("Error running " + name + ": " + e.Message); Debug.LogError(e.ToString()); }
    }

    private static List<string> Split(string line)
    {
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) { list.Add(cur.ToString()); cur.Clear(); any = false; }
                continue;
            }
            cur.Append(ch); any = true;
        }
        if (any) list.Add(cur.ToString());
        return list;
    }
}
