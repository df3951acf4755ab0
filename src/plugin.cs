/*
 * Adds per-power settings to the game's Forsaken powers: a configurable active duration, a
 * separate cooldown for each power that is saved with the character, and an optional keybind that
 * can start a power that is not the equipped one. Harmony patches on Player keep a per-player
 * table of remaining cooldowns in step with the game's single guardian cooldown field. They tick
 * the table down, swap the keybound power in and out around activation, and write the table into
 * the character's custom data on save. Powers are registered once the object database exists, and
 * their durations are applied whenever a matching status effect is added. A HUD patch clones the
 * game's single power display into one entry per relevant power.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ForsakenPowerDuration
{
    /// <summary>
    /// Guid is also the Harmony ID and the start of every saved cooldown key, so changing it stops
    /// earlier saved cooldowns from being read back.
    /// </summary>
    [BepInPlugin(Guid, "Forsaken Power Duration", "1.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Saved keys are this prefix plus a power id, for example the prefix followed by
        /// "GP_Eikthyr". Each value is a round-trip, invariant-culture float string.
        /// </summary>
        private const string SavePrefix = Guid + ".cooldown.";
        public const string Guid = "local.valheim.forsakenpowerduration";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Every patch checks it for null, so patches do
        /// nothing once the plugin is gone.
        /// </summary>
        private static Plugin instance;
        private Harmony harmony;
        private ConfigEntry<bool> showPowerHud;
        private ConfigEntry<PowerHudDirection> hudDirection;
        private ConfigEntry<float> hudSpacing;
        private ConfigEntry<float> hudScale;
        private ConfigEntry<float> hudOffsetX;
        private ConfigEntry<float> hudOffsetY;
        /// <summary>
        /// Hud whose display was cloned. When a different Hud shows up, the clones are rebuilt for
        /// it.
        /// </summary>
        private Hud hudOwner;
        /// <summary>
        /// Original single-power root, hidden while clones are shown and re-shown only by
        /// ClearPowerHud(true).
        /// </summary>
        private RectTransform hudTemplate;
        /// <summary>
        /// Reflection handles to the Player's private equipped power, its cooldown, power start and
        /// input check. Several patches read and overwrite these fields directly.
        /// </summary>
        private static readonly FieldInfo GuardianEffect = AccessTools.Field(typeof(Player), "m_guardianSE");
        private static readonly FieldInfo GuardianCooldown = AccessTools.Field(typeof(Player), "m_guardianPowerCooldown");
        private static readonly MethodInfo StartPower = AccessTools.Method(typeof(Player), "StartGuardianPower");
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Parallel to PowerNames by index. The index sets the config section number ("01 - ...")
        /// and the HUD entry order.
        /// </summary>
        private static readonly string[] PowerIds =
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
            "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth"
        };

        private static readonly string[] PowerNames =
        {
            "Eikthyr", "The Elder", "Bonemass", "Moder",
            "Yagluth", "The Queen", "Fader", "Deep North"
        };

        /// <summary>
        /// Settings for one registered power, keyed in powers by Hash, the prefab's NameHash.
        /// DefaultCooldown is used when the configured cooldown is NaN, infinite or negative.
        /// </summary>
        private sealed class PowerOptions
        {
            public string Id;
            public string Name;
            public int Hash;
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<KeyboardShortcut> Shortcut;
            public ConfigEntry<float> Cooldown;
            public float DefaultCooldown;
        }

        /// <summary>
        /// Remaining maps power hash to seconds of cooldown left. Pending is a keybound power whose
        /// start succeeded and which waits, until PendingUntil, for the game to call
        /// ActivateGuardianPower. StartingKey lets CheckNativeStart pass while HandleShortcut
        /// starts a power. ShortcutFrame and ShortcutConsumed latch a key press to one frame.
        /// </summary>
        private sealed class PlayerState
        {
            public readonly Dictionary<int, float> Remaining = new Dictionary<int, float>();
            public PowerOptions Pending;
            public float PendingUntil;
            public bool StartingKey;
            public bool ShortcutConsumed;
            public int ShortcutFrame = -1;
        }

        private readonly Dictionary<int, PowerOptions> powers =
            new Dictionary<int, PowerOptions>();
        /// <summary>
        /// State lives as long as its Player object. ReloadCooldowns drops the entry after Load so
        /// it is rebuilt from the freshly loaded data.
        /// </summary>
        private readonly ConditionalWeakTable<Player, PlayerState> playerStates =
            new ConditionalWeakTable<Player, PlayerState>();

        /// <summary>
        /// Builds state on first use. Only powers already registered at that moment are read from
        /// custom data, and unparsable, NaN, infinite or non-positive values are skipped. The
        /// equipped power then takes the larger of its saved value and the game's live field, for
        /// example saved 300 and live 120 give 300.
        /// </summary>
        private PlayerState StateFor(Player player)
        {
            return playerStates.GetValue(player, p =>
            {
                PlayerState result = new PlayerState();
                foreach (PowerOptions option in powers.Values)
                {
                    if (p.m_customData.TryGetValue(SavePrefix + option.Id, out string saved) &&
                        float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture,
                            out float remaining) && !float.IsNaN(remaining) &&
                        !float.IsInfinity(remaining) && remaining > 0f)
                        result.Remaining[option.Hash] = remaining;
                }
                StatusEffect effect = (StatusEffect)GuardianEffect.GetValue(p);
                if (effect != null)
                {
                    float existingCooldown = (float)GuardianCooldown.GetValue(p);
                    // A missing entry leaves storedCooldown at 0, so the game's value wins.
                    result.Remaining.TryGetValue(effect.NameHash(), out float storedCooldown);
                    result.Remaining[effect.NameHash()] =
                        Math.Max(existingCooldown, storedCooldown);
                }
                return result;
            });
        }

        /// <summary>
        /// Binds the cooldown, enable flag and keybind in the same section as the power's duration,
        /// then registers the power. The caller ensures the hash is new, because Dictionary.Add
        /// throws on a duplicate key.
        /// </summary>
        private void RegisterActivationSettings(StatusEffect prefab, string id,
            string name, int index)
        {
            string section = (index + 1).ToString("00") + " - " + name;
            PowerOptions option = new PowerOptions
            {
                Id = id,
                Name = name,
                Hash = prefab.NameHash(),
                DefaultCooldown = prefab.m_cooldown
            };
            // The upper bound is max(86400, vanilla), so the vanilla default always lies inside
            // the allowed range.
            option.Cooldown = Config.Bind(section, "Cooldown (seconds)",
                prefab.m_cooldown,
                new ConfigDescription(
                    "Time before this power can be activated again, separate from its active " +
                    "duration. 60 seconds = 1 minute; 1200 seconds = 20 minutes. Vanilla: " +
                    prefab.m_cooldown.ToString("0.##", CultureInfo.InvariantCulture) +
                    " seconds. Applies on the next activation; does not shorten an existing " +
                    "cooldown. Cooldowns are independent for each power and saved with your " +
                    "character.",
                    new AcceptableValueRange<float>(0f,
                        Math.Max(86400f, prefab.m_cooldown)),
                    new ConfigurationManagerAttributes { Order = 30,
                        IsAdvanced = false,
                        ShowRangeAsPercent = false }));
            option.Enabled = Config.Bind(section, "Enable separate keybind", false,
                new ConfigDescription(
                    "Allow this power to be activated using the keybind below, alongside other " +
                    "enabled powers. You must first unlock it by selecting it at its boss stone. " +
                    "Different active powers can overlap. Disabled by default. Your normally " +
                    "equipped power still works with the game's power button.",
                    null, new ConfigurationManagerAttributes { Order = 20, IsAdvanced = false }));
            option.Shortcut = Config.Bind(section, "Activation keybind", KeyboardShortcut.Empty,
                new ConfigDescription(
                    "Choose a key or key combination for this power. None means unassigned. " +
                    "Requires Enable separate keybind and the power to be unlocked. Choose " +
                    "unique shortcuts. An assigned shortcut takes priority over the game's " +
                    "normal power button, including on cooldown. Shortcuts are ignored while " +
                    "game menus or text input are open. If several shortcuts match, only the " +
                    "first power in boss order is attempted.", null,
                    new ConfigurationManagerAttributes { Order = 10, IsAdvanced = false }));
            powers.Add(option.Hash, option);
        }

        /// <summary>
        /// Runs after the game's per-update guardian power step.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateGuardianPower")]
        private static class TickCooldowns
        {
            /// <summary>
            /// Subtracts the first argument, treated as elapsed seconds, from every tracked
            /// cooldown and clamps at 0. It then raises the game's field to at least the tracked
            /// value when the equipped power is registered, so the game's own countdown cannot show
            /// less than the table.
            /// </summary>
            private static void Postfix(Player __instance, float __0)
            {
                if (instance == null || __instance != Player.m_localPlayer) return;
                PlayerState state = instance.StateFor(__instance);
                // The keys are copied first, because assigning through the indexer while
                // enumerating Keys can throw on .NET Framework.
                foreach (int hash in new List<int>(state.Remaining.Keys))
                    state.Remaining[hash] = Math.Max(0f,
                        state.Remaining[hash] - __0);
                StatusEffect active = (StatusEffect)GuardianEffect.GetValue(__instance);
                if (active != null && instance.powers.ContainsKey(active.NameHash()))
                {
                    float display = Math.Max(Remaining(state, active.NameHash()),
                        (float)GuardianCooldown.GetValue(__instance));
                    GuardianCooldown.SetValue(__instance, display);
                }
            }
        }

        /// <summary>
        /// Decides whether the native start runs. Returning false skips the game's method and
        /// reports failure through __result.
        /// </summary>
        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static class CheckNativeStart
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (instance == null || __instance != Player.m_localPlayer) return true;
                PlayerState state = instance.StateFor(__instance);
                // HandleShortcut's own start must reach the original method, so it passes straight
                // through.
                if (state.StartingKey) return true;
                // A shortcut pressed this frame wins over the game's power button, even if the
                // shortcut was refused for cooldown or because the power is locked.
                if (instance.HandleShortcut(__instance, state))
                {
                    __result = false;
                    return false;
                }
                // While a keybound power waits for activation, the native button is blocked so it
                // cannot start the equipped power in between.
                if (state.Pending != null && Time.time <= state.PendingUntil)
                {
                    __result = false;
                    return false;
                }
                // Lifts the game's field to the tracked cooldown so the native check sees this
                // power's own cooldown.
                StatusEffect active = (StatusEffect)GuardianEffect.GetValue(__instance);
                if (active != null)
                    GuardianCooldown.SetValue(__instance,
                        Math.Max((float)GuardianCooldown.GetValue(__instance),
                        Remaining(state, active.NameHash())));
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static class ActivatePower
        {
            /// <summary>
            /// Carries values from Prefix to Finalizer for one activation call.
            /// </summary>
            private sealed class ActivationState
            {
                public StatusEffect Original;
                public float OriginalCooldown;
                public PowerOptions Power;
                public bool Swapped;
                /// <summary>
                /// Cooldown field right before the original runs. A value of 0 or less here with a
                /// positive value afterwards means this call started the cooldown.
                /// </summary>
                public float Before;
            }

            private static void Prefix(Player __instance,
                out ActivationState __state)
            {
                // Must be assigned on every path because it is an out parameter. Null tells
                // Finalizer to do nothing.
                __state = null;
                if (instance == null || __instance != Player.m_localPlayer) return;
                PlayerState state = instance.StateFor(__instance);
                ActivationState value = new ActivationState
                {
                    Original = (StatusEffect)GuardianEffect.GetValue(__instance),
                    OriginalCooldown = (float)GuardianCooldown.GetValue(__instance)
                };
                __state = value;
                // A pending power still inside its window replaces the equipped effect and its
                // cooldown for the length of the original call.
                if (state.Pending != null && Time.time <= state.PendingUntil)
                {
                    value.Power = state.Pending;
                    value.Swapped = true;
                    GuardianEffect.SetValue(__instance,
                        ObjectDB.instance.GetStatusEffect(value.Power.Hash));
                    GuardianCooldown.SetValue(__instance,
                        Remaining(state, value.Power.Hash));
                }
                else if (value.Original != null)
                {
                    // Native activation of the equipped power only gets a configured cooldown if
                    // that power is registered. Otherwise Power stays null and Finalizer leaves
                    // the game's cooldown alone.
                    instance.powers.TryGetValue(value.Original.NameHash(), out value.Power);
                }
                // Pending is cleared whether it was used or had expired.
                state.Pending = null;
                value.Before = (float)GuardianCooldown.GetValue(__instance);
            }

            /// <summary>
            /// Runs even when the original throws and returns the exception unchanged, so the
            /// swapped effect is always put back.
            /// </summary>
            private static Exception Finalizer(Player __instance,
                ActivationState __state, Exception __exception)
            {
                if (instance == null || __state == null) return __exception;
                PlayerState state = instance.StateFor(__instance);
                float after = (float)GuardianCooldown.GetValue(__instance);
                // Example: configured 600, the game starts 1200. The field and the table both
                // become 600. Nothing is overwritten if an exception occurred or no new cooldown
                // began.
                if (__exception == null && __state.Power != null && __state.Before <= 0f &&
                    after > 0f)
                {
                    float configured = __state.Power.Cooldown.Value;
                    // An invalid configured value falls back to the prefab's vanilla cooldown.
                    if (float.IsNaN(configured) || float.IsInfinity(configured) || configured < 0f)
                        configured = __state.Power.DefaultCooldown;
                    state.Remaining[__state.Power.Hash] = configured;
                    GuardianCooldown.SetValue(__instance, configured);
                }
                if (__state.Swapped)
                {
                    GuardianEffect.SetValue(__instance, __state.Original);
                    float value = __state.OriginalCooldown;
                    // The restored field is the larger of what the equipped power showed before
                    // and its tracked cooldown.
                    if (__state.Original != null)
                        value = Math.Max(value, Remaining(state, __state.Original.NameHash()));
                    GuardianCooldown.SetValue(__instance, value);
                }
                return __exception;
            }
        }

        /// <summary>
        /// Keeps each power's cooldown when the equipped power changes.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetGuardianPower")]
        private static class SwitchEquippedPower
        {
            /// <summary>
            /// Stores the outgoing power's live cooldown in the table, keeping whichever value is
            /// larger.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (instance == null || __instance != Player.m_localPlayer) return;
                StatusEffect effect = (StatusEffect)GuardianEffect.GetValue(__instance);
                if (effect != null)
                {
                    PlayerState state = instance.StateFor(__instance);
                    state.Remaining[effect.NameHash()] =
                        Math.Max(Remaining(state, effect.NameHash()),
                        (float)GuardianCooldown.GetValue(__instance));
                }
            }

            /// <summary>
            /// Loads the incoming power's own tracked cooldown into the field. For example, leaving
            /// Eikthyr at 200s and equipping an unused power shows 0, and switching back later
            /// shows what is left of the 200s.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (instance == null || __instance != Player.m_localPlayer) return;
                StatusEffect effect = (StatusEffect)GuardianEffect.GetValue(__instance);
                if (effect != null && instance.powers.ContainsKey(effect.NameHash()))
                    GuardianCooldown.SetValue(__instance,
                        Remaining(instance.StateFor(__instance), effect.NameHash()));
            }
        }

        [HarmonyPatch(typeof(Player), "Save")]
        private static class SaveCooldowns
        {
            /// <summary>
            /// Writes every registered power, zeros included. StateFor ignores values that are not
            /// positive when reading them back.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (instance == null || __instance != Player.m_localPlayer) return;
                PlayerState state = instance.StateFor(__instance);
                foreach (PowerOptions option in instance.powers.Values)
                    __instance.m_customData[SavePrefix + option.Id] =
                        Remaining(state, option.Hash).ToString("R", CultureInfo.InvariantCulture);
            }
        }

        [HarmonyPatch(typeof(Player), "Load")]
        private static class ReloadCooldowns
        {
            /// <summary>
            /// Applies to any Player, not only the local one, so the next StateFor call re-reads
            /// the just-loaded custom data.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                instance?.playerStates.Remove(__instance);
            }
        }

        /// <summary>
        /// Keyed by NameHash. durations also marks which powers are already registered, and
        /// defaults holds each prefab's vanilla duration as a fallback.
        /// </summary>
        private readonly Dictionary<int, ConfigEntry<float>> durations =
            new Dictionary<int, ConfigEntry<float>>();
        private readonly Dictionary<int, float> defaults = new Dictionary<int, float>();
        private readonly Dictionary<int, PowerHudEntry> hudEntries =
            new Dictionary<int, PowerHudEntry>();

        /// <summary>
        /// HUD settings are bound first. Powers are registered here only if the database already
        /// exists; otherwise the ObjectDB patches register them later.
        /// </summary>
        private void Awake()
        {
            instance = this;
            RegisterHudSettings();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            if (ObjectDB.instance != null) RegisterPowers(ObjectDB.instance);
            Logger.LogInfo("Forsaken Power Duration loaded. Settings appear once the game loads its powers.");
        }

        /// <summary>
        /// Safe to call repeatedly, because powers already in durations are skipped. Powers whose
        /// prefab duration is not a positive finite number get no settings at all.
        /// </summary>
        private void RegisterPowers(ObjectDB db)
        {
            for (int i = 0; i < PowerIds.Length; i++)
            {
                StatusEffect prefab = db.m_StatusEffects.Find(effect =>
                    effect != null && effect.name == PowerIds[i]);
                if (prefab == null || durations.ContainsKey(prefab.NameHash())) continue;
                float baseline = prefab.m_ttl;
                if (baseline <= 0 || float.IsNaN(baseline) || float.IsInfinity(baseline)) continue;
                string vanilla = baseline.ToString("0.##", CultureInfo.InvariantCulture);
                string section = (i + 1).ToString("00") + " - " + PowerNames[i];
                // The range is 1 to max(86400, vanilla), so the vanilla default is always valid.
                ConfigEntry<float> entry = Config.Bind(section, "Duration (seconds)", baseline,
                    new ConfigDescription(
                        "How long " + PowerNames[i] + "'s Forsaken power lasts after " +
                        "activation. Measured in seconds: 60 = 1 minute, 300 = 5 minutes, 600 = " +
                        "10 minutes. Vanilla duration in this game version: " + vanilla +
                        " seconds. Default/Reset restores this value. Changes apply on the next " +
                        "activation or refresh, including powers received from nearby players. " +
                        "Set activation cooldown separately below. Multiplayer uses each " +
                        "recipient's own settings.",
                        new AcceptableValueRange<float>(1f, Math.Max(86400f, baseline)),
                        new ConfigurationManagerAttributes { Order = 40, IsAdvanced = false,
                            ShowRangeAsPercent = false }));
                durations.Add(prefab.NameHash(), entry);
                defaults.Add(prefab.NameHash(), baseline);
                RegisterActivationSettings(prefab, PowerIds[i], PowerNames[i], i);
            }
        }

        /// <summary>
        /// Called after each status effect is added, with the hash, the reset flag and the added
        /// effect. An unknown hash first triggers a registration attempt, covering a database that
        /// became available later. Non-power hashes then return.
        /// </summary>
        private void ApplyDuration(SEMan manager, int hash, bool reset, StatusEffect result)
        {
            if (!durations.TryGetValue(hash, out ConfigEntry<float> configured))
            {
                if (ObjectDB.instance != null) RegisterPowers(ObjectDB.instance);
                if (!durations.TryGetValue(hash, out configured)) return;
            }
            // When nothing new was returned, only a reset refreshes the existing effect found in
            // the manager.
            if (result == null && !reset) return;
            StatusEffect effect = result != null ? result : manager.GetStatusEffect(hash);
            if (effect == null) return;

            float value = configured.Value;
            // Sets the duration on this effect instance. Values below 1, NaN or infinite use the
            // vanilla duration.
            effect.m_ttl = float.IsNaN(value) || float.IsInfinity(value) || value < 1f
                ? defaults[hash] : value;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DatabaseAwakePatch
        {
            /// <summary>
            /// Registers powers as soon as the game's database wakes.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => instance?.RegisterPowers(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DatabaseCopyPatch
        {
            /// <summary>
            /// Runs again after the database copies another one, so powers added by that copy get
            /// registered.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => instance?.RegisterPowers(__instance);
        }

        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        private static class AddPowerPatch
        {
            private static void Postfix(SEMan __instance, int __0, bool __1, StatusEffect __result)
                => instance?.ApplyDuration(__instance, __0, __1, __result);
        }

        /// <summary>
        /// References into one cloned display: its root and the mapped icon, name and timer
        /// components.
        /// </summary>
        private sealed class PowerHudEntry
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Name;
            public TMP_Text Timer;
        }

        /// <summary>
        /// These values are read on every HUD update, so layout changes apply immediately.
        /// </summary>
        private void RegisterHudSettings()
        {
            showPowerHud = Config.Bind("00 - Power display", "Show all usable and active powers",
                true, new ConfigDescription(
                    "Replace the single equipped-power display with an entry for each enabled, " +
                    "unlocked power, plus your equipped power, active power buffs, and powers " +
                    "still on cooldown. Shows the keybind, cooldown or Ready, and remaining " +
                    "active duration. A green icon means the buff is active. Turn off to " +
                    "restore the game's original display. This setting only changes the HUD.",
                    null, new ConfigurationManagerAttributes { Order = 60 }));
            hudDirection = Config.Bind("00 - Power display", "Layout direction",
                PowerHudDirection.Up, new ConfigDescription(
                    "Up stacks entries above the original power area, avoiding food slots to " +
                    "the right. Right arranges them horizontally. Entries follow boss " +
                    "progression order.", null,
                    new ConfigurationManagerAttributes { Order = 50 }));
            hudSpacing = HudNumber("00 - Power display", "Entry spacing", 90f, 60f, 240f,
                "Distance between entries in HUD units before scaling. Increase if names or " +
                "timers overlap.", 40);
            hudScale = HudNumber("00 - Power display", "Display scale", 1f, 0.5f, 2f,
                "Size of the power entries relative to the game's original display. 1 = " +
                "original size.", 30);
            hudOffsetX = HudNumber("00 - Power display", "Horizontal offset", 0f, -1000f, 1000f,
                "Move all entries relative to the original power position. Positive moves " +
                "right; negative moves left.", 20);
            hudOffsetY = HudNumber("00 - Power display", "Vertical offset", 0f, -1000f, 1000f,
                "Move all entries relative to the original power position. Positive moves up; " +
                "negative moves down. Layout settings apply immediately and can be adjusted for " +
                "other HUD mods.", 10);
        }

        /// <summary>
        /// Binds a float with a range under the given order, with percent display turned off.
        /// </summary>
        private ConfigEntry<float> HudNumber(string section, string name, float value, float min,
            float max, string description, int order)
        {
            return Config.Bind(section, name, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { Order = order,
                    ShowRangeAsPercent = false }));
        }

        /// <summary>
        /// Clones the template under the same parent and finds the matching icon and text
        /// components inside the clone by relative path. Input handlers, buttons and raycasts are
        /// disabled so clones never catch clicks. Text does not wrap, the timer font is capped at
        /// 14, and the timer box is at least 120x36 and moved up 8 so two lines fit. The clone
        /// starts hidden.
        /// </summary>
        private PowerHudEntry CreateHudEntry(RectTransform template, Image icon, TMP_Text name,
            TMP_Text timer, int hash)
        {
            RectTransform clone = Instantiate(template, template.parent, false);
            clone.name = "ForsakenPowerDuration_" + hash;
            PowerHudEntry result = new PowerHudEntry
            {
                Root = clone,
                Icon = MapHudComponent(clone, template, icon),
                Name = MapHudComponent(clone, template, name),
                Timer = MapHudComponent(clone, template, timer),
            };
            foreach (UIInputHandler handler in clone.GetComponentsInChildren<UIInputHandler>(true))
                handler.enabled = false;
            foreach (Button button in clone.GetComponentsInChildren<Button>(true))
                button.interactable = false;
            foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
            result.Name.enableWordWrapping = false;
            result.Name.overflowMode = TextOverflowModes.Overflow;
            result.Timer.enableWordWrapping = false;
            result.Timer.overflowMode = TextOverflowModes.Overflow;
            result.Timer.fontSize = Math.Min(result.Timer.fontSize, 14f);
            RectTransform timerRect = result.Timer.rectTransform;
            timerRect.sizeDelta = new Vector2(
                Math.Max(timerRect.sizeDelta.x, 120f),
                Math.Max(timerRect.sizeDelta.y, 36f));
            timerRect.anchoredPosition += new Vector2(0f, 8f);
            clone.gameObject.SetActive(false);
            return result;
        }

        /// <summary>
        /// Walks up from child, stopping before root, so root/A/B gives "A/B".
        /// </summary>
        private static string ChildPath(Transform root, Transform child)
        {
            List<string> parts = new List<string>();
            for (Transform current = child; current != null && current != root;
                current = current.parent)
                parts.Add(current.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// A component on the template root itself maps to the clone. Otherwise the same relative
        /// path is looked up under the clone.
        /// </summary>
        private static T MapHudComponent<T>(RectTransform clone, RectTransform original,
            T component) where T : Component
        {
            Transform match = component.transform == original ? clone :
                clone.Find(ChildPath(original, component.transform));
            return match.GetComponent<T>();
        }

        /// <summary>
        /// Rebuilds the multi-power display after each game HUD update. A new Hud discards the old
        /// clones without restoring anything. All clones are hidden first and only qualifying ones
        /// are re-shown, in PowerIds order.
        /// </summary>
        private void UpdatePowerHud(Hud hud, Player player, RectTransform template, Image icon,
            TMP_Text name, TMP_Text timer)
        {
            if (hudOwner != hud)
            {
                ClearPowerHud(false);
                hudOwner = hud;
                hudTemplate = template;
            }
            if (!showPowerHud.Value || player == null || player != Player.m_localPlayer ||
                ObjectDB.instance == null)
            {
                // When the feature is off or there is no local player, only the clones are hidden.
                // The template is not re-shown here.
                foreach (PowerHudEntry entry in hudEntries.Values)
                    if (entry.Root != null) entry.Root.gameObject.SetActive(false);
                return;
            }

            foreach (PowerHudEntry entry in hudEntries.Values)
                if (entry.Root != null) entry.Root.gameObject.SetActive(false);
            StatusEffect active = (StatusEffect)GuardianEffect.GetValue(player);
            PlayerState state = StateFor(player);
            int visible = 0;
            foreach (string id in PowerIds)
            {
                StatusEffect source = ObjectDB.instance.m_StatusEffects.Find(effect =>
                    effect != null && effect.name == id);
                if (source == null || !powers.TryGetValue(source.NameHash(), out PowerOptions option))
                    continue;

                bool equipped = active != null && active.NameHash() == option.Hash;
                StatusEffect buff = player.GetSEMan().GetStatusEffect(option.Hash);
                float activeTime = buff != null ? Math.Max(0f, buff.GetRemaningTime()) : 0f;
                float remaining = Remaining(state, option.Hash);
                if (equipped) remaining = Math.Max(remaining,
                    (float)GuardianCooldown.GetValue(player));
                // Usable means the keybind is enabled and the player holds the unique key named by
                // the power id, which is the unlock check.
                bool usable = option.Enabled.Value && player.HaveUniqueKey(option.Id);
                // A power is shown only if it is equipped, usable, has an active buff, or is still
                // cooling down.
                if (!equipped && !usable && activeTime <= 0f && remaining <= 0f) continue;

                if (!hudEntries.TryGetValue(option.Hash, out PowerHudEntry entry) ||
                    entry.Root == null)
                {
                    entry = CreateHudEntry(template, icon, name, timer, option.Hash);
                    hudEntries[option.Hash] = entry;
                }
                float scale = hudScale.Value;
                entry.Root.localScale = template.localScale * scale;
                Vector2 direction = hudDirection.Value == PowerHudDirection.Up ?
                    Vector2.up : Vector2.right;
                // Example: spacing 90, scale 1.5, Up, third visible entry (index 2) gives 2 * 90 *
                // 1.5 = 270 units above the template plus the offsets.
                entry.Root.anchoredPosition = template.anchoredPosition +
                    new Vector2(hudOffsetX.Value, hudOffsetY.Value) +
                    direction * (visible++ * hudSpacing.Value * scale);
                entry.Icon.sprite = source.m_icon;
                // Green while the buff runs, grey while cooling down, white otherwise. The active
                // state takes precedence.
                entry.Icon.color = activeTime > 0f ? new Color(.65f, 1f, .65f, 1f) :
                    remaining > 0f ? new Color(.55f, .55f, .55f, 1f) : Color.white;
                string key = usable && option.Shortcut.Value.MainKey != KeyCode.None ?
                    option.Shortcut.Value.ToString() : "";
                entry.Name.text = Localization.instance.Localize(source.m_name) +
                    (key.Length > 0 ? " [" + key + "]" : "");
                // && binds tighter than ||, so Ready means equipped, or usable with a bound key. A
                // cooldown line comes first. "Not selected" covers entries shown only for an
                // active buff. The active time is added as a second line.
                entry.Timer.text = (remaining > 0f ? "CD " + StatusEffect.GetTimeString(remaining,
                    false, false) : equipped || usable && option.Shortcut.Value.MainKey !=
                    KeyCode.None ? Localization.instance.Localize("$hud_ready") :
                    usable ? "Unbound" : "Not selected") +
                    (activeTime > 0f ? "\nActive " + StatusEffect.GetTimeString(activeTime,
                    false, false) : "");
                entry.Root.gameObject.SetActive(true);
            }
            // The game's own display is hidden only when at least one clone is shown.
            if (visible > 0) template.gameObject.SetActive(false);
        }

        /// <summary>
        /// restoreOriginal is true only from the plugin's OnDestroy. Hud changes and Hud
        /// destruction pass false.
        /// </summary>
        private void ClearPowerHud(bool restoreOriginal)
        {
            foreach (PowerHudEntry entry in hudEntries.Values)
                if (entry.Root != null) Destroy(entry.Root.gameObject);
            hudEntries.Clear();
            if (restoreOriginal && hudTemplate != null)
                hudTemplate.gameObject.SetActive(true);
            hudTemplate = null;
            hudOwner = null;
        }

        /// <summary>
        /// Triple-underscore parameters inject the Hud's private power display fields, and __0 is
        /// the player argument.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
        private static class MultiPowerHudPatch
        {
            private static void Postfix(Hud __instance, Player __0,
                RectTransform ___m_gpRoot, Image ___m_gpIcon, TMP_Text ___m_gpName,
                TMP_Text ___m_gpCooldown)
            {
                if (instance != null)
                    instance.UpdatePowerHud(__instance, __0, ___m_gpRoot, ___m_gpIcon,
                        ___m_gpName, ___m_gpCooldown);
            }
        }

        [HarmonyPatch(typeof(Hud), "OnDestroy")]
        private static class DestroyPowerHudPatch
        {
            /// <summary>
            /// Clears the clones before their Hud is destroyed so no references to it remain.
            /// </summary>
            private static void Prefix(Hud __instance)
            {
                if (instance != null && instance.hudOwner == __instance)
                    instance.ClearPowerHud(false);
            }
        }

        /// <summary>
        /// Up stacks entries along +Y, Right along +X.
        /// </summary>
        public enum PowerHudDirection { Up, Right }

        /// <summary>
        /// Polls keybinds every frame. The per-frame latch stops a second run when
        /// StartGuardianPower's prefix also calls HandleShortcut.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player != null) HandleShortcut(player, StateFor(player));
        }

        /// <summary>
        /// Returns true when an enabled shortcut was pressed this frame, whether or not a power
        /// started. Only the first match in dictionary order is tried.
        /// </summary>
        private bool HandleShortcut(Player player, PlayerState state)
        {
            // Ignored while the cursor is visible or the game refuses input, for example in menus
            // or text fields.
            if (Cursor.visible || !(bool)TakeInput.Invoke(player, null)) return false;
            // A second call in the same frame after a match returns the latched true without
            // starting anything again.
            if (state.ShortcutFrame == Time.frameCount) return state.ShortcutConsumed;
            foreach (PowerOptions option in powers.Values)
            {
                if (!option.Enabled.Value || !option.Shortcut.Value.IsDown()) continue;
                state.ShortcutFrame = Time.frameCount;
                state.ShortcutConsumed = true;
                // Another keybound power is still waiting for activation, so the press is
                // swallowed.
                if (state.Pending != null && Time.time <= state.PendingUntil) return true;
                state.Pending = null;
                if (!player.HaveUniqueKey(option.Id))
                {
                    player.Message(MessageHud.MessageType.Center,
                        "Unlock " + option.Name + " at its boss stone first.");
                    return true;
                }
                // The equipped power's live field can be higher than the table, so the larger
                // value is used. Math.Ceiling turns 12.3 into "13s".
                float cooldown = Remaining(state, option.Hash);
                StatusEffect equipped = (StatusEffect)GuardianEffect.GetValue(player);
                if (equipped != null && equipped.NameHash() == option.Hash)
                    cooldown = Math.Max(cooldown, (float)GuardianCooldown.GetValue(player));
                if (cooldown > 0f)
                {
                    player.Message(MessageHud.MessageType.Center,
                        option.Name + ": " + Math.Ceiling(cooldown) + "s cooldown remaining.");
                    return true;
                }
                StatusEffect effect =
                    ObjectDB.instance.GetStatusEffect(option.Hash);
                if (effect == null) return true;
                // The equipped effect and cooldown are temporarily replaced so the game's start
                // runs for this power with no cooldown. The finally block always puts them back.
                float originalCooldown = (float)GuardianCooldown.GetValue(player);
                try
                {
                    state.StartingKey = true;
                    GuardianEffect.SetValue(player, effect);
                    GuardianCooldown.SetValue(player, 0f);
                    if ((bool)StartPower.Invoke(player, null))
                    {
                        state.Pending = option;
                        // The game has 10 seconds to call ActivateGuardianPower, whose prefix then
                        // swaps this power in again.
                        state.PendingUntil = Time.time + 10;
                    }
                }
                finally
                {
                    state.StartingKey = false;
                    GuardianEffect.SetValue(player, equipped);
                    GuardianCooldown.SetValue(player, originalCooldown);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Untracked powers count as having no cooldown.
        /// </summary>
        private static float Remaining(PlayerState state, int hash)
        {
            return state.Remaining.TryGetValue(hash, out float value) ? value : 0f;
        }

        /// <summary>
        /// Restores the game's display, removes only this plugin's patches and clears instance so
        /// any patch still invoked does nothing.
        /// </summary>
        private void OnDestroy()
        {
            ClearPowerHud(true);
            harmony?.UnpatchAll(Guid);
            instance = null;
        }
    }
}
