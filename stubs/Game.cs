// Stand-in for the game's own classes that the plug-in patches and reads: status effects, the
// object database, the player's forsaken power, its HUD display and localization. A plain
// working model of what the plug-in touches, not the game itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    private float m_time;

    /// <summary>
    /// A hash of the name that is the same in every run.
    /// </summary>
    public int NameHash()
    {
        int hash = 5381;
        foreach (char c in name) hash = hash * 33 ^ c;
        return hash;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.m_time = 0f;
        return copy;
    }

    /// <summary>
    /// Lets time pass; true once the effect has run out.
    /// </summary>
    public bool UpdateStatusEffect(float dt)
    {
        m_time += dt;
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public static string GetTimeString(float time, bool sufix, bool alwaysShowMinutes)
    {
        int seconds = (int)Math.Ceiling(time);
        return seconds / 60 + ":" + (seconds % 60).ToString("00");
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime)
    {
        return Internal_AddStatusEffect(nameHash, resetTime);
    }

    /// <summary>
    /// Returns the new effect, or null when it was already on (its time reset if asked).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        StatusEffect prefab = ObjectDB.instance.GetStatusEffect(nameHash);
        if (prefab == null) return null;
        StatusEffect effect = prefab.Clone();
        m_statusEffects.Add(effect);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public void Update(float dt)
    {
        m_statusEffects.RemoveAll(effect => effect.UpdateStatusEffect(dt));
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_StatusEffects.AddRange(other.m_StatusEffects);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    private readonly SEMan m_seman = new SEMan();
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private float m_activateIn;

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public void AddUniqueKey(string name)
    {
        m_uniqueKeys.Add(name);
    }

    public bool HaveUniqueKey(string name)
    {
        return m_uniqueKeys.Contains(name);
    }

    /// <summary>
    /// Writes the text to the console, whereas the game's player shows it on screen through the
    /// message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text)
    {
        Console.WriteLine(text);
    }

    private bool TakeInput()
    {
        return !Cursor.visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name)
    {
        m_guardianSE = Power(name);
    }

    private static StatusEffect Power(string name)
    {
        return ObjectDB.instance.m_StatusEffects.Find(effect => effect.name == name);
    }

    /// <summary>
    /// Starts the emote; the power itself is activated about a second later.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null)
        {
            Message(MessageHud.MessageType.Center, "No Forsaken power selected.");
            return false;
        }
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "Forsaken power not ready.");
            return false;
        }
        m_activateIn = 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGuardianPower(float dt)
    {
        m_guardianPowerCooldown = Math.Max(0f, m_guardianPowerCooldown - dt);
    }

    private void Update()
    {
        if (TakeInput() && Input.GetKeyDown(KeyCode.F)) StartGuardianPower();
        if (m_activateIn > 0f)
        {
            m_activateIn -= Time.deltaTime;
            if (m_activateIn <= 0f) ActivateGuardianPower();
        }
        UpdateGuardianPower(Time.deltaTime);
        m_seman.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(BinaryWriter writer)
    {
        writer.Write(m_guardianSE != null ? m_guardianSE.name : "");
        writer.Write(m_guardianPowerCooldown);
        writer.Write(m_uniqueKeys.Count);
        foreach (string key in m_uniqueKeys) writer.Write(key);
        writer.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            writer.Write(pair.Key);
            writer.Write(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader)
    {
        m_guardianSE = Power(reader.ReadString());
        m_guardianPowerCooldown = reader.ReadSingle();
        for (int count = reader.ReadInt32(); count > 0; count--)
            m_uniqueKeys.Add(reader.ReadString());
        for (int count = reader.ReadInt32(); count > 0; count--)
            m_customData[reader.ReadString()] = reader.ReadString();
    }
}

public class Hud : MonoBehaviour
{
    private RectTransform m_gpRoot;
    private Image m_gpIcon;
    private TMP_Text m_gpName;
    private TMP_Text m_gpCooldown;

    private void Awake()
    {
        m_gpRoot = (RectTransform)new GameObject("GuardianPower", typeof(RectTransform),
            typeof(UIInputHandler)).transform;
        m_gpRoot.parent = transform;
        m_gpRoot.anchoredPosition = new Vector2(-880f, -430f);
        m_gpIcon = Part<Image>("Icon", new Vector2(0f, 0f));
        m_gpName = Part<TMP_Text>("Name", new Vector2(0f, -40f));
        m_gpCooldown = Part<TMP_Text>("TimeText", new Vector2(0f, 40f));
        m_gpName.fontSize = 16f;
        m_gpCooldown.fontSize = 18f;
        m_gpRoot.gameObject.SetActive(false);
    }

    private T Part<T>(string name, Vector2 position) where T : Graphic
    {
        GameObject part = new GameObject(name, typeof(RectTransform), typeof(T));
        part.transform.parent = m_gpRoot;
        RectTransform rect = (RectTransform)part.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(64f, 24f);
        return part.GetComponent<T>();
    }

    private void Update()
    {
        UpdateGuardianPower(Player.m_localPlayer);
    }

    /// <summary>
    /// Shows the equipped power with its cooldown or Ready, and hides the display without one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGuardianPower(Player player)
    {
        StatusEffect power = null;
        float cooldown = 0f;
        if (player != null) player.GetGuardianPowerHUD(out power, out cooldown);
        m_gpRoot.gameObject.SetActive(power != null);
        if (power == null) return;
        m_gpIcon.sprite = power.m_icon;
        m_gpName.text = Localization.instance.Localize(power.m_name);
        m_gpCooldown.text = cooldown > 0f ? StatusEffect.GetTimeString(cooldown, false, false) :
            Localization.instance.Localize("$hud_ready");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>
    /// Replaces each $word that the table holds.
    /// </summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match =>
            m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word :
            match.Value);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class UIInputHandler : MonoBehaviour
{
}
