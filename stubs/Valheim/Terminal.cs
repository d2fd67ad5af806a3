// Stand-in for the game's console (Terminal and its commands) and its small helpers (Utils, StringExtensionMethods).
// Not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Terminal : MonoBehaviour
{
    internal static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            this.action = action;
            commands[command] = this;
        }

        internal void RunAction(ConsoleEventArgs args) => action(args);
    }

    // A typed line: its first word names the command, and the words split on spaces are its arguments.
    internal bool TryRunCommand(string line)
    {
        string[] args = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out ConsoleCommand command)) return false;
        command.RunAction(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }

    public void AddString(string text) => Console.WriteLine(text);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number on every run and every machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
