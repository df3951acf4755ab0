using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ForsakenPowerDuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, sets up the game's stand-in as the
    /// game does, and plays a player's commands.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// Length in seconds of every frame that press and wait run: press always runs exactly one
        /// frame, and wait 2.5 runs Math.Round(2.5 / 0.1) = 25 frames.
        /// </summary>
        private const float Step = 0.1f;
        /// <summary>
        /// The game's own ids and English names of its powers, which the plug-in looks up.
        /// </summary>
        private static readonly string[] Ids =
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
            "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth"
        };
        /// <summary>
        /// Paired with Ids by index, so both arrays must keep the same length and order; Prefabs
        /// registers Names[i] as the translation of Ids[i].
        /// </summary>
        private static readonly string[] Names =
        {
            "Eikthyr", "The Elder", "Bonemass", "Moder",
            "Yagluth", "The Queen", "Fader", "Deep North"
        };
        private readonly string folder;
        /// <summary>
        /// Every game object Make has created, in creation order, including ones that relog or
        /// unload already destroyed; Close destroys them all again.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();

        public World(string folder)
        {
            this.folder = folder;
            // Must be set before LoadPlugin, because BaseUnityPlugin's constructor reads
            // Paths.ConfigPath when the plug-in component is added.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            // A hidden cursor stands for a closed menu; Player only reacts to the F key while the
            // cursor is hidden.
            Cursor.visible = false;
        }

        public Plugin Plugin { get; private set; }
        public Hud Hud { get; private set; }
        public Player Player { get; private set; }

        private string CharacterFile => Path.Combine(folder, "character.fch");

        /// <summary>
        /// The plug-in loaded before the game, then the game started.
        /// </summary>
        public static World Start(string folder)
        {
            World world = new World(folder);
            world.LoadPlugin();
            world.StartGame(world.Prefabs());
            return world;
        }

        public void LoadPlugin()
        {
            // The component is added inside Make, so the plug-in's Awake, if it has one, runs
            // here, before any ObjectDB, Hud or Player exists.
            Plugin = Make<Plugin>("BepInEx_Manager");
        }

        /// <summary>
        /// The game's prefab database with the eight powers, each 300 s long with 1200 s cooldown.
        /// </summary>
        public ObjectDB Prefabs()
        {
            // The HUD localizes $hud_ready for a power whose cooldown is zero, so this word must
            // be registered.
            Localization.instance.AddWord("hud_ready", "Ready");
            ObjectDB prefabs = Make<ObjectDB>("ObjectDB prefab");
            for (int i = 0; i < Ids.Length; i++)
            {
                Localization.instance.AddWord(Ids[i], Names[i]);
                // The prefab name is the bare id and m_name is the $-prefixed key, so Localize
                // turns "$GP_Moder" into "Moder"; Player.SetGuardianPower looks powers up by the
                // bare name.
                prefabs.m_StatusEffects.Add(new StatusEffect
                {
                    name = Ids[i], m_name = "$" + Ids[i], m_icon = new Sprite { name = Ids[i] },
                    m_ttl = 300f, m_cooldown = 1200f
                });
            }
            return prefabs;
        }

        public void StartGame(ObjectDB prefabs)
        {
            // The live database's Awake sets ObjectDB.instance; CopyOtherDB then adds the prefab's
            // StatusEffect references rather than clones, so both lists hold the same objects.
            Make<ObjectDB>("ObjectDB").CopyOtherDB(prefabs);
            LogIn();
        }

        private void LogIn()
        {
            Hud = Make<Hud>("Hud");
            Player = Make<Player>("Player");
            // Set by hand, because the HUD's Update reads Player.m_localPlayer and shows nothing
            // while it is null.
            Player.m_localPlayer = Player;
        }

        /// <summary>
        /// A behaviour's Awake runs inside AddComponent, before Make returns, and the object is
        /// recorded first so Close can reach it.
        /// </summary>
        private T Make<T>(string name) where T : Component
        {
            GameObject gameObject = new GameObject(name);
            made.Add(gameObject);
            return gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Destroys all that this world made, as when the game closes.
        /// </summary>
        public void Close()
        {
            // Objects that are already destroyed are passed again; Destroy skips OnDestroy for
            // behaviours already marked destroyed, so OnDestroy runs at most once for each.
            foreach (GameObject gameObject in made) UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Runs one command, after any # comment; false once the player quits.
        /// </summary>
        public bool Execute(string line)
        {
            Console.WriteLine("> " + line);
            // Everything after the first # is dropped and runs of spaces collapse. For example,
            // "wait  2 # rest" gives command wait with args ["2"], and a blank or comment-only
            // line gives the empty command.
            string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            string[] args = words.Skip(1).ToArray();
            switch (command)
            {
                case "":
                    break;
                // Guarded cases are tested in order. A select, press or wait whose guard fails
                // falls through to the plain labels below, which report a bad argument.
                case "select" when args.Length == 1 && Ids.Contains(args[0]):
                    Player.AddUniqueKey(args[0]);
                    Player.SetGuardianPower(args[0]);
                    break;
                // Every argument must parse as a KeyCode, ignoring case, and all of them are held
                // together for one frame; for example, "press leftshift f5" is one frame with both
                // keys down.
                case "press" when args.Length > 0 && args.All(arg => Enum.TryParse(arg, true,
                    out KeyCode _)):
                    Engine.RunFrame(Step, args.Select(arg => Enum.Parse<KeyCode>(arg, true))
                        .ToArray());
                    break;
                // Negative or unparsable seconds go to the bad-argument case. A wait shorter than
                // half a step rounds to zero frames and does nothing; for example, 0.04 gives
                // Math.Round(0.4) = 0.
                case "wait" when args.Length == 1 && float.TryParse(args[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float seconds) && seconds >= 0f:
                    for (int frame = (int)Math.Round(seconds / Step); frame > 0; frame--)
                        Engine.RunFrame(Step);
                    break;
                case "menu":
                    // Toggling the cursor opens or closes the menu; while it is visible, Player
                    // ignores the F key.
                    Cursor.visible = !Cursor.visible;
                    Console.WriteLine(Cursor.visible ? "Menu open." : "Menu closed.");
                    break;
                case "status":
                    Status();
                    break;
                case "hud":
                    ShowHud();
                    break;
                case "save":
                    Save();
                    break;
                case "load":
                    Load();
                    break;
                case "relog":
                    // The character is written first, then the HUD and player are replaced by
                    // fresh objects and the file is read back into the new player; the plug-in and
                    // both databases survive.
                    Save();
                    UnityEngine.Object.Destroy(Hud.gameObject);
                    UnityEngine.Object.Destroy(Player.gameObject);
                    LogIn();
                    Load();
                    break;
                case "unload":
                    // Only the plug-in's object is destroyed, and any OnDestroy it has runs now;
                    // Hud and Player keep running.
                    UnityEngine.Object.Destroy(Plugin.gameObject);
                    break;
                case "quit":
                    return false;
                case "select":
                case "press":
                case "wait":
                    Console.WriteLine("Missing or bad argument: " + line);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
            return true;
        }

        private void Status()
        {
            Player.GetGuardianPowerHUD(out StatusEffect power, out float cooldown);
            Console.WriteLine("Equipped: " + (power != null ? Text(power.m_name) : "none") +
                ", cooldown " + Number(cooldown) + " s");
            foreach (StatusEffect effect in Player.GetSEMan().GetStatusEffects())
                Console.WriteLine("Effect: " + Text(effect.m_name) + " " +
                    Number(effect.GetRemaningTime()) + " of " + Number(effect.m_ttl) + " s");
        }

        /// <summary>
        /// Draws a frame of no length, then prints each shown element of the power display.
        /// </summary>
        private void ShowHud()
        {
            // A zero-length frame runs every Update, so the HUD catches up with the player's state
            // without advancing time or cooldowns; it also releases any held keys.
            Engine.RunFrame(0f);
            // Inactive elements are not returned, so a hidden power display prints nothing, and
            // only direct children of the HUD object are printed.
            foreach (RectTransform element in Hud.GetComponentsInChildren<RectTransform>(false))
            {
                if (element.parent != Hud.transform) continue;
                TMP_Text[] texts = element.GetComponentsInChildren<TMP_Text>(false);
                // Each printed element must contain an active Image and two active texts, or the
                // indexing throws; texts come in depth-first order, so for the HUD built by Hud
                // these are Name, then TimeText.
                Color icon = element.GetComponentsInChildren<Image>(false)[0].color;
                Console.WriteLine(element.name + ": " + texts[0].text + " | " +
                    texts[1].text.Replace("\n", " | ") + " at (" +
                    Number(element.anchoredPosition.x) + ", " +
                    Number(element.anchoredPosition.y) + ") scale " +
                    Number(element.localScale.x) + " icon (" + Number(icon.r) + ", " +
                    Number(icon.g) + ", " + Number(icon.b) + ")");
            }
        }

        private void Save()
        {
            // File.Create truncates an earlier save, so only the newest character is kept.
            using (BinaryWriter writer = new BinaryWriter(File.Create(CharacterFile)))
                Player.Save(writer);
        }

        private void Load()
        {
            // Without a saved file, the player keeps its current state.
            if (!File.Exists(CharacterFile))
            {
                Console.WriteLine("No saved character.");
                return;
            }
            // Player.Load replaces the equipped power and cooldown but adds the unique keys and
            // custom data to those the player already holds.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(CharacterFile)))
                Player.Load(reader);
        }

        private static string Text(string name)
        {
            return Localization.instance.Localize(name);
        }

        private static string Number(float value)
        {
            // Prints at most two decimals with invariant culture; for example, 299.95 prints
            // "299.95", 1200 prints "1200", and 0.5 prints "0.5".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            // The config folder and the character file both live under the working directory.
            World world = World.Start(Directory.GetCurrentDirectory());
            string line;
            while ((line = Console.ReadLine()) != null && world.Execute(line))
            {
            }
        }
    }
}
