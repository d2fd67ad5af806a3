/*
 * Runs a text session of the game in a console process: Main creates a Host, calls Start, hands
 * each input line to Execute until input ends or Execute returns false, then calls Quit. Start
 * builds the prefabs and the console, loads the plug-ins and enters the world, so no command may
 * come before it. Execute picks a helper by the first word. The helpers act on the local player
 * and the world's singletons, and any other first word goes to the game console. In this file time
 * moves on only through Frames.Step calls of FrameSeconds each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Example
{
    // The game's console: typed lines become Terminal commands.
    internal sealed class GameConsole : Terminal
    {
    }

    // Does the game's part: the world, the loader, the frame loop and the console lines the game itself understands.
    internal sealed class Host
    {
        /// <summary>
        /// Seconds per Frames.Step; Wait rounds its seconds up to whole steps.
        /// </summary>
        internal const float FrameSeconds = 0.05f;
        /// <summary>
        /// Lets Bridge serialize a NaN or infinite float result as a string instead of failing.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        private GameConsole console;
        /// <summary>
        /// Herd numbers count up from 1 and are never reused while this Host lives.
        /// </summary>
        private int herds;

        internal static void Main()
        {
            Host host = new Host();
            host.Start();
            string line;
            // ReadLine is tested first, so end of input stops the loop without calling Execute;
            // either way Quit runs.
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.Quit();
        }

        internal void Start()
        {
            World.MakePrefabs();
            console = new GameObject("Console").AddComponent<GameConsole>();
            // Plug-ins load before World.Enter, so their Awake runs before the world or the player
            // exists.
            Chainloader.Load(typeof(PredatorsHunt.Plugin).Assembly, typeof(TheDeadRemain.DeadRemainApi).Assembly);
            World.Enter();
            Frames.Step(FrameSeconds);
        }

        // Runs one typed line; false once the player quits.
        internal bool Execute(string line)
        {
            // Empty pieces are dropped, so "  give  RawMeat 3" gives three words and a blank line
            // gives none.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            try
            {
                // A missing word throws IndexOutOfRangeException, and a bad number or unknown item
                // throws FormatException; both are reported as usage below, and any other
                // exception leaves Execute and ends Main.
                switch (a[0])
                {
                    case "quit": return false;
                    case "wait": Wait(Number(a, 1)); break;
                    case "goto": Goto(Number(a, 1), Number(a, 2)); break;
                    // The count is truncated, so "give RawMeat 2.9" adds 2 while the reply repeats
                    // "2.9".
                    case "give": Say(player.GetInventory().AddItem(ItemPrefab(a[1]), (int)Number(a, 2)) ? "gave " + a[2] + " " + a[1] : "cannot give " + a[1]); break;
                    case "drop": Drop(a[1], (int)Number(a, 2)); break;
                    case "hurt": Hurt(Number(a, 1)); break;
                    case "kill": Kill(); break;
                    // Any word but "on" sets Clear; the reply reads the environment back rather
                    // than echoing the request.
                    case "rain": EnvMan.instance.SetEnvironment(a[1] == "on" ? "Rain" : "Clear"); Say("weather: " + EnvMan.instance.GetCurrentEnvironment().m_name); break;
                    case "place": Place(a[1]); break;
                    case "herd": Herd(); break;
                    case "set": Set(a[1], string.Join(" ", a.Skip(2))); break;
                    case "bridge": Say(Bridge(a[1], a.Skip(2))); break;
                    default:
                        // The whole untrimmed line goes to the console, and the reply comes only
                        // when TryRunCommand returns false.
                        if (!console.TryRunCommand(line)) Say("unknown command " + a[0]);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Say("usage: " + a[0] + " ... (" + e.Message + ")");
            }
            return true;
        }

        // Leaves the world, lets a frame pass without it, then unloads the plug-ins.
        internal void Quit()
        {
            World.Leave();
            Say("left the world");
            Frames.Step(FrameSeconds);
            Chainloader.Unload();
            // Counts methods whose Harmony patch info still lists the Predators Hunt id among its
            // owners; 0 means unloading removed all of its patches.
            int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(PredatorsHunt.Plugin.Guid));
            Say("plug-ins unloaded; methods still patched by " + PredatorsHunt.Plugin.Name + ": " + left);
            Frames.Shutdown();
        }

        private static Player player => Player.m_localPlayer;

        private static void Say(string text) => Console.WriteLine(text);

        /// <summary>
        /// The invariant culture makes the decimal point '.' whatever the machine's locale.
        /// </summary>
        private static float Number(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);

        private static GameObject ItemPrefab(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new FormatException("no item " + name);

        private static void Wait(float seconds)
        {
            // 1 s gives 20 steps; 0.12 s is 2.4 steps, rounded up to 3; zero or negative seconds
            // give none.
            int frames = Mathf.CeilToInt(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) Frames.Step(FrameSeconds);
        }

        private void Goto(float x, float z)
        {
            Vector3 to = OnTop(new Vector3(x, 0f, z));
            player.transform.position = to;
            Say("you are at " + to.ToString("F1"));
        }

        private static Vector3 InFront(float distance) => OnTop(player.transform.position + player.transform.forward * distance);

        // The point raised or lowered onto whatever is solid there.
        private static Vector3 OnTop(Vector3 point)
        {
            if (ZoneSystem.instance.GetSolidHeight(point, out float y)) point.y = y;
            return point;
        }

        private void Drop(string item, int count)
        {
            GameObject go = UnityEngine.Object.Instantiate(ItemPrefab(item), InFront(2f), Quaternion.identity);
            go.GetComponent<ItemDrop>().m_itemData.m_stack = count;
            Say("dropped " + count + " " + item + " at " + go.transform.position.ToString("F1"));
        }

        private Character Nearest()
        {
            Character nearest = null;
            // Skips null entries, players and the dead; only a strictly nearer character replaces
            // the pick, so on a tie the earlier one stays, and null means none qualified.
            foreach (Character c in Character.s_characters)
                if (c != null && !c.IsPlayer() && !c.IsDead() &&
                    (nearest == null || Vector3.Distance(c.transform.position, player.transform.position) < Vector3.Distance(nearest.transform.position, player.transform.position)))
                    nearest = c;
            return nearest;
        }

        private void Hurt(float damage)
        {
            Character attacker = Nearest();
            // With no creature left the attacker is null and the reply names "something"; the
            // damage prints as a whole number, 12.6 as 13.
            player.Damage(new HitData { m_damage = damage, m_attacker = attacker });
            Say((attacker != null ? Utils.GetPrefabName(attacker.gameObject) : "something") + " hits you for " + damage.ToString("0", CultureInfo.InvariantCulture));
        }

        private void Kill()
        {
            Character victim = Nearest();
            if (victim == null)
            {
                Say("nothing to kill");
                return;
            }
            string name = Utils.GetPrefabName(victim.gameObject);
            victim.Damage(new HitData { m_damage = victim.m_health, m_attacker = player });
            Say("you killed a " + name);
        }

        private void Place(string prefabName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // An unknown name and a prefab without a Piece get the same reply.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Say("no piece " + prefabName);
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, InFront(2f), player.transform.rotation);
            go.GetComponent<Piece>().OnPlaced();
            Say("placed " + prefabName + " at " + go.transform.position.ToString("F1"));
        }

        // The migrating-herd mod marks the creatures near the player as one herd.
        private void Herd()
        {
            int group = ++herds;
            // Each chosen creature's ZDO gets the herd number under the stable hash of "mc_group".
            int key = "mc_group".GetStableHashCode();
            int count = 0;
            foreach (Character c in Character.s_characters)
            {
                ZNetView view = c.GetComponent<ZNetView>();
                // Skips players, creatures with no valid network view, and any more than 60 m away
                // in 3D.
                if (c.IsPlayer() || view == null || !view.IsValid() || Vector3.Distance(c.transform.position, player.transform.position) > 60f) continue;
                view.GetZDO().Set(key, group);
                count++;
            }
            Say("herd " + group + ": " + count + " creatures");
        }

        // A config manager: the first plug-in setting of that name takes the value.
        private static void Set(string key, string value)
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Plug-ins are tried in PluginInfos order; Find matches the key ignoring case.
                ConfigEntryBase entry = info.Instance.Config.Find(key);
                if (entry == null) continue;
                entry.SetSerializedValue(value, true);
                // Passing true also writes the file; the value is read back, so one outside an
                // acceptable range shows clamped.
                Say(entry.Key + " = " + ConfigEntryBase.Write(entry.BoxedValue));
                return;
            }
            Say("no setting " + key);
        }

        // The bridge mod: finds the [BridgeTool] method by its name, binds the named arguments, prints the result as JSON.
        internal static string Bridge(string tool, IEnumerable<string> arguments)
        {
            Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in arguments)
            {
                int eq = pair.IndexOf('=');
                // Each piece is split at its first '=': "a=b=c" binds a to "b=c", "=x" and "x" are
                // ignored, names ignore case, and a repeated name keeps its last value.
                if (eq > 0) named[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            // Searches every static method, public or not, of every type in each plug-in's
            // assembly, and calls the first whose mark names the tool.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        Attribute mark = method.GetCustomAttributes().FirstOrDefault(x => x.GetType().Name == "BridgeToolAttribute");
                        if (mark == null || (string)mark.GetType().GetProperty("Name").GetValue(mark) != tool) continue;
                        // A parameter with no argument gets its declared default, else null, which
                        // reflection passes as zero for a value type; given text is converted with
                        // the invariant culture.
                        object[] values = method.GetParameters().Select(p => named.TryGetValue(p.Name, out string text)
                            ? Convert.ChangeType(text, p.ParameterType, CultureInfo.InvariantCulture)
                            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                        return JsonSerializer.Serialize(method.Invoke(null, values), Json);
                    }
            // No match gives {"ok":false,"reason":"no tool …"}, serialized with the default
            // options.
            return JsonSerializer.Serialize(new { ok = false, reason = "no tool " + tool });
        }
    }
}
