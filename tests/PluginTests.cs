/*
 * Exercises the power-duration plugin end to end. Each test seeds a config file in a fresh
 * temporary folder, starts the example world on it, drives the world with text commands, and
 * asserts on what those commands print to the console or on the config file the plugin writes.
 * Console output goes into a StringWriter for the whole test, so Run returns only the slice
 * printed since it was called. Tests run one at a time because they all swap the process-wide
 * Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using ForsakenPowerDuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test plays the example's world with its own config folder and reads what the player
    /// sees on the console, or what the config file holds.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own new directory, so config files and saves never carry
        /// over between tests.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Captured before the constructor redirects output, so Dispose can put the original writer
        /// back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Null until a test creates it, so Dispose uses ?. and still cleans up when a test fails
        /// before starting the world.
        /// </summary>
        private World world;

        public PluginTests()
        {
            Console.SetOut(output);
        }

        public void Dispose()
        {
            world?.Close();
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Tests both seed and read this file, which sits under the BepInEx config layout in the
        /// test folder and is named by the plugin's Guid.
        /// </summary>
        private string ConfigFile =>
            Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");

        /// <summary>
        /// Starts the world with these settings, each "section|key|value", in its config file.
        /// </summary>
        private void Start(params string[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Each setting becomes its own section header plus one key line. For example, "01 -
            // Eikthyr|Duration (seconds)|60" gives "[01 - Eikthyr]" followed by "Duration
            // (seconds) = 60", and a repeated section simply repeats its header.
            File.WriteAllLines(ConfigFile, settings.Select(setting => setting.Split('|'))
                .Select(part => "[" + part[0] + "]\n" + part[1] + " = " + part[2]));
            // The file is written before the world starts, so the plugin finds these values when
            // it binds its settings.
            world = World.Start(folder);
        }

        private string Run(params string[] commands)
        {
            // Records how much output already exists, so earlier text such as load messages is
            // left out of the result.
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands) world.Execute(command);
            return output.ToString().Substring(start);
        }

        private void Set<T>(string section, string key, T value)
        {
            // Binding an existing key returns the same entry, so setting Value changes the live
            // setting while the world keeps running.
            world.Plugin.Config.Bind(section, key, value, null).Value = value;
        }

        [Fact]
        public void LoadBindsEverySettingAndLogs()
        {
            // With no settings the file starts empty, so every section and default asserted below
            // was written by the plugin.
            Start();
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("Forsaken Power Duration loaded.", output.ToString());
            Assert.Contains("[00 - Power display]", config);
            Assert.Contains("Show all usable and active powers = True", config);
            // Only section headers start with "[0", so this picks out the sections in file order.
            string[] sections = config.Split('\n').Where(line => line.StartsWith("[0")).ToArray();
            Assert.Equal(new[] { "[00 - Power display]", "[01 - Eikthyr]", "[02 - The Elder]",
                "[03 - Bonemass]", "[04 - Moder]", "[05 - Yagluth]", "[06 - The Queen]",
                "[07 - Fader]", "[08 - Deep North]" }, sections);
            // Each per-power default must appear once in each of the eight power sections. The
            // split count minus one counts its occurrences.
            foreach (string key in new[] { "Duration (seconds) = 300", "Cooldown (seconds) = 1200",
                "Enable separate keybind = False", "Activation keybind = None" })
                Assert.Equal(8, config.Split(key).Length - 1);
        }

        [Fact]
        public void DurationAppliesOnActivationAndRefresh()
        {
            // A cooldown of 0 lets F activate Eikthyr again later in this test without waiting.
            Start("01 - Eikthyr|Duration (seconds)|60", "01 - Eikthyr|Cooldown (seconds)|0");
            Assert.Contains("Effect: Eikthyr 58.8 of 60 s",
                Run("select GP_Eikthyr", "press F", "wait 2", "status"));
            // Raising the duration mid-game must apply on the next activation, which reads 118.8
            // of 120 after the same two-second wait.
            Set("01 - Eikthyr", "Duration (seconds)", 120f);
            Assert.Contains("Effect: Eikthyr 118.8 of 120 s", Run("press F", "wait 2", "status"));
        }

        [Fact]
        public void PowerButtonStartsConfiguredCooldown()
        {
            Start("01 - Eikthyr|Cooldown (seconds)|90");
            Assert.Contains("Equipped: Eikthyr, cooldown 88.8 s",
                Run("select GP_Eikthyr", "press F", "wait 2", "status"));
        }

        [Fact]
        public void EachPowerKeepsItsOwnCooldown()
        {
            Start("04 - Moder|Cooldown (seconds)|90");
            Run("select GP_Moder", "press F", "wait 2");
            // Moder's 90 s cooldown must not block Eikthyr, which still reports 0 s.
            Assert.Contains("Equipped: Eikthyr, cooldown 0 s", Run("select GP_Eikthyr", "status"));
            Run("press F", "wait 2");
            string status = Run("select GP_Moder", "status");
            // Moder's cooldown kept counting while Eikthyr was equipped and used, so it shows 86.7
            // rather than 88.8.
            Assert.Contains("Equipped: Moder, cooldown 86.7 s", status);
            Assert.Contains("Effect: Eikthyr 298.8 of 300 s", status);
            Assert.Contains("Equipped: Eikthyr, cooldown 1198.8 s", Run("select GP_Eikthyr",
                "status"));
        }

        [Fact]
        public void ShortcutActivatesBesideEquippedPower()
        {
            Start("04 - Moder|Enable separate keybind|true", "04 - Moder|Activation keybind|F6");
            Run("select GP_Moder", "select GP_Eikthyr", "press F", "wait 2");
            string status = Run("press F6", "wait 2", "status");
            // F6 fires Moder while Eikthyr stays equipped, and Eikthyr's own cooldown, started
            // earlier by F, keeps counting.
            Assert.Contains("Equipped: Eikthyr, cooldown 1196.7 s", status);
            Assert.Contains("Effect: Moder 298.8 of 300 s", status);
        }

        [Fact]
        public void CooldownsAreSavedWithTheCharacter()
        {
            Start();
            // After the two-second wait Moder has 1198.8 s left. Ten more seconds pass after the
            // save, yet loading gives back 1198.8, so the saved value is what gets restored.
            Run("select GP_Moder", "press F", "wait 2", "select GP_Eikthyr", "save", "wait 10");
            Assert.Contains("Equipped: Moder, cooldown 1198.8 s", Run("load", "select GP_Moder",
                "status"));
        }

        [Fact]
        public void HudShowsAnEntryForEachPower()
        {
            Start("00 - Power display|Layout direction|Right",
                "00 - Power display|Display scale|1.5", "00 - Power display|Entry spacing|100",
                "00 - Power display|Horizontal offset|10", "00 - Power display|Vertical offset|20",
                "03 - Bonemass|Enable separate keybind|true",
                "04 - Moder|Enable separate keybind|true", "04 - Moder|Activation keybind|F6");
            string hud = Run("select GP_Moder", "select GP_Bonemass", "select GP_Eikthyr",
                "press F", "wait 2", "hud");
            // Layout Right with spacing 100 at scale 1.5 places entries 150 apart (-870, -720,
            // -570). The offsets of 10 and 20 move the first entry from the stock (-880, -430).
            Assert.Contains(": Eikthyr | CD 19:59 | Active 4:59 at (-870, -410) scale 1.5 " +
                "icon (0.65, 1, 0.65)", hud);
            Assert.Contains(": Bonemass | Unbound at (-720, -410) scale 1.5 icon (1, 1, 1)", hud);
            Assert.Contains(": Moder [F6] | Ready at (-570, -410)", hud);
            // While the plugin's list is shown, the game's own GuardianPower entry is hidden.
            // Turning the option off brings that entry back alone, at its stock place and scale.
            Assert.DoesNotContain("GuardianPower", hud);
            Set("00 - Power display", "Show all usable and active powers", false);
            Assert.Equal("> hud\nGuardianPower: Eikthyr | 19:59 at (-880, -430) scale 1 " +
                "icon (1, 1, 1)\n", Run("hud"));
        }

        [Fact]
        public void HudEntriesFollowTheHudAndThePlugin()
        {
            Start("01 - Eikthyr|Cooldown (seconds)|90");
            string hud = Run("select GP_Eikthyr", "press F", "wait 2", "relog", "hud");
            // Entries created by the plugin carry this name prefix and are present again after a
            // relog.
            Assert.Contains("ForsakenPowerDuration_", hud);
            Assert.Contains(": Eikthyr | CD 1:29 at (-880, -430) scale 1 icon (0.55, 0.55, " +
                "0.55)", hud);
            // After unload only the stock entry remains. The Substring call drops the echoed
            // unload command.
            Assert.Equal("> hud\nGuardianPower: Eikthyr | 1:29 at (-880, -430) scale 1 " +
                "icon (1, 1, 1)\n", Run("unload", "hud").Substring("> unload\n".Length));
            // Once unloaded, the configured 90 s no longer applies, and Eikthyr's next use shows
            // 1198.8 s.
            Assert.Contains("Equipped: Eikthyr, cooldown 1198.8 s",
                Run("wait 90", "press F", "wait 2", "status"));
        }

        [Fact]
        public void ShortcutRefusals()
        {
            Start("01 - Eikthyr|Enable separate keybind|true", "01 - Eikthyr|Activation keybind|F5",
                "04 - Moder|Enable separate keybind|true", "04 - Moder|Activation keybind|F6");
            // The shortcut refuses a power that has not been selected at its stone yet.
            Assert.Contains("Unlock Moder at its boss stone first.", Run("press F6"));
            Run("select GP_Moder", "select GP_Eikthyr");
            // While the menu is open, pressing F6 starts no effect.
            Assert.DoesNotContain("Effect:", Run("menu", "press F6", "wait 2", "menu", "status"));
            // Eikthyr's shortcut, pressed right after Moder's, adds no effect of its own.
            string status = Run("press F6", "press F5", "wait 2", "status");
            Assert.Contains("Effect: Moder", status);
            Assert.DoesNotContain("Effect: Eikthyr", status);
            Assert.Contains("Moder: 1199s cooldown remaining.", Run("press F6"));
        }

        [Fact]
        public void ShortcutWinsOverPowerButtonEvenOnCooldown()
        {
            Start("04 - Moder|Enable separate keybind|true", "04 - Moder|Activation keybind|F6");
            Run("select GP_Moder", "select GP_Eikthyr", "press F6", "wait 2");
            // Both keys are pressed in one step, and only the shortcut is handled. The result is
            // exactly one cooldown refusal, and Eikthyr's cooldown stays at 0.
            string seen = Run("press F F6", "wait 2", "status");
            Assert.Single(seen.Split('\n'), line => line == "Moder: 1199s cooldown remaining.");
            Assert.Contains("Equipped: Eikthyr, cooldown 0 s", seen);
        }

        [Fact]
        public void PowerWithoutDurationGetsNoSettings()
        {
            world = new World(folder);
            world.LoadPlugin();
            ObjectDB prefabs = world.Prefabs();
            // Zeroing the duration of the entry at index 1, which the assertions tie to The Elder,
            // must leave that power without a config section.
            prefabs.m_StatusEffects[1].m_ttl = 0f;
            world.StartGame(prefabs);
            string config = File.ReadAllText(ConfigFile);
            Assert.DoesNotContain("The Elder", config);
            Assert.Contains("[03 - Bonemass]", config);
        }

        [Fact]
        public void PluginLoadedAfterTheDatabaseRegistersAtOnce()
        {
            world = new World(folder);
            // The database is ready before the plugin loads, so the plugin must register its
            // settings at once rather than wait.
            world.StartGame(world.Prefabs());
            world.LoadPlugin();
            Assert.Contains("[08 - Deep North]", File.ReadAllText(ConfigFile));
        }
    }
}
