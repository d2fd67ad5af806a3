using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

namespace PredatorsHunt.Tests;

[CollectionDefinition("game", DisableParallelization = true)]
public sealed class GameCollection : ICollectionFixture<Game>
{
}

// Every test starts from the same world, reset.
[Collection("game")]
public abstract class GameTests
{
    protected readonly Game game;

    protected GameTests(Game game)
    {
        this.game = game;
        game.Reset();
    }

    protected static string Log => Game.Log.ToString();
}

// The start's world, loaded once: the loader, the patches and the world are process-wide, as in the game.
public sealed class Game
{
    private static Host host;

    public Game()
    {
        if (host != null) return;
        host = new Host();
        Capture(host.Start);
    }

    internal static Player Player => Player.m_localPlayer;

    // Everything printed since the last Reset.
    internal static readonly StringBuilder Log = new StringBuilder();

    internal static string Capture(Action action)
    {
        int start = Log.Length;
        TextWriter old = Console.Out;
        Console.SetOut(new StringWriter(Log));
        try { action(); }
        finally { Console.SetOut(old); }
        return Log.ToString(start, Log.Length - start);
    }

    // Typed lines, as a player types them at the start; what they print comes back.
    internal string Run(params string[] lines) => Capture(() =>
    {
        foreach (string line in lines) host.Execute(line);
    });

    internal JsonElement Bridge(string line) => JsonDocument.Parse(Run("bridge " + line).Trim().Split('\n').Last()).RootElement;

    // Runs frames until the condition holds or the game time runs out; whether it held.
    internal bool Until(Func<bool> condition, float seconds)
    {
        bool held = false;
        Capture(() =>
        {
            for (float t = 0f; t < seconds && !(held = condition()); t += Host.FrameSeconds) Frames.Step(Host.FrameSeconds);
        });
        return held || condition();
    }

    internal Predator Spawn(string prefab, float bearing, float distance)
    {
        int id = Bridge("ph/spawn prefab=" + prefab + " bearing=" + bearing + " distance=" + distance).GetProperty("instanceId").GetInt32();
        BaseAI ai = BaseAI.BaseAIInstances.First(a => a.gameObject.GetInstanceID() == id);
        return Predators.Get(ai);
    }

    internal static BaseAI Ai(string prefab) => BaseAI.BaseAIInstances.Last(a => Utils.GetPrefabName(a.gameObject) == prefab);

    internal static ConfigFile Config => Chainloader.PluginInfos[PredatorsHunt.Plugin.Guid].Instance.Config;

    // Every test starts from the same world: nothing built or spawned, nothing dropped, default settings, clear air.
    internal void Reset()
    {
        foreach (ConfigEntryBase entry in Config.Entries) entry.BoxedValue = entry.DefaultValue;
        Run("bridge ph/clear_test", "goto 0 0", "ph_wind reset", "rain off");
        foreach (ItemDrop drop in Access.ItemDrops().ToArray()) UnityEngine.Object.DestroyImmediate(drop.gameObject);
        foreach (Character c in Character.s_characters.ToArray())
            if (!c.IsPlayer()) UnityEngine.Object.DestroyImmediate(c.gameObject);
        foreach (Piece piece in Frames.Live.OfType<Piece>().ToArray()) UnityEngine.Object.DestroyImmediate(piece.gameObject);
        TheDeadRemain.DeadRemainPlugin.Carcasses.Clear();
        UnityEngine.Object.DestroyImmediate(Player.gameObject);
        Example.World.SpawnPlayer();
        PlayerScent.Reset();
        Air.Reset();
        Until(() => false, 1f);
        Log.Clear();
    }

    // The start as a user runs it, in a folder of its own: the lines go in, everything printed comes back.
    internal static string Start(string folder, params string[] lines)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using Process process = Process.Start(start);
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
