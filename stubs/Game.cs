// Stand-in for the game's classes that the plugin calls. The game is a whole host program that
// cannot be had here: these hold the plain state that the host sets (positions, skills, stamina,
// input, open windows) and do the little the plugin's jobs rest on: the player's controls,
// movement and stamina, the navmesh's height rule, the HUD's status effect list and the
// Compendium's topics. In the global namespace as in the game, so Console here is the game's.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_flying;
    public bool m_dead;
    public bool m_swimming;
    public bool m_attached;

    protected Vector3 m_moveDir;
    private readonly SEMan m_seman = new SEMan();

    public bool IsFlying() { return m_flying; }
    public bool IsDead() { return m_dead; }
    public bool IsSwimming() { return m_swimming; }
    public bool IsAttached() { return m_attached; }
    public SEMan GetSEMan() { return m_seman; }

    // Printed as the screen shows it.
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[" + type + "] " + msg);
    }
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(string item)
    {
        Message(MessageHud.MessageType.TopLeft, "Used " + item);
    }
}

public class Player : Humanoid
{
    // Metres a second, standing and crouched, and stamina regained a second when not sneaking.
    private const float WalkSpeed = 4f;
    private const float CrouchSpeed = 2f;
    private const float StaminaRegen = 20f;

    public static Player m_localPlayer;

    public float m_sneakStaminaDrain = 10f;
    public float m_equipmentSneakStaminaModifier;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public bool m_autoRun;
    public bool m_teleporting;
    public bool m_placing;
    public bool m_inBed;
    public bool m_riding;
    // Texts the player has found, by topic, as the Compendium lists them.
    public readonly List<KeyValuePair<string, string>> m_knownTexts = new List<KeyValuePair<string, string>>();

    private readonly Skills m_skills = new Skills();
    private bool m_crouchToggled;

    public Player()
    {
        m_faction = Faction.Players;
    }

    public Skills GetSkills() { return m_skills; }
    public float GetEquipmentSneakStaminaModifier() { return m_equipmentSneakStaminaModifier; }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public bool HaveStamina() { return m_stamina > 0f; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InPlaceMode() { return m_placing; }
    public bool InBed() { return m_inBed; }
    public bool IsRiding() { return m_riding; }
    public bool IsCrouching() { return m_crouchToggled; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote)
    {
        Message(MessageHud.MessageType.TopLeft, "Emote: " + emote);
    }

    // Takes the frame's input: the move direction, and crouch toggles crouching.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (crouch)
            m_crouchToggled = !m_crouchToggled;
    }

    private void FixedUpdate()
    {
        // A button pressed this frame is also held this frame.
        bool attack = ZInput.GetButtonDown("Attack");
        bool secondaryAttack = ZInput.GetButtonDown("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block");
        SetControls(ZInput.s_move, attack, attack, secondaryAttack, secondaryAttack, block, block,
            ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButtonDown("Run"),
            ZInput.GetButtonDown("AutoRun"), ZInput.GetButtonDown("Dodge"));

        bool moving = m_moveDir.sqrMagnitude > 0f;
        transform.position = transform.position + m_moveDir * ((m_crouchToggled ? CrouchSpeed : WalkSpeed) * Time.deltaTime);
        if (m_crouchToggled && moving)
            m_stamina -= m_sneakStaminaDrain * Time.deltaTime;
        else
            m_stamina = Mathf.Clamp(m_stamina + StaminaRegen * Time.deltaTime, 0f, m_maxStamina);
        // Out of stamina, the player stands up.
        if (m_stamina <= 0f)
        {
            m_stamina = 0f;
            m_crouchToggled = false;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public bool m_alerted;

    private void Awake()
    {
        BaseAIInstances.Add(this);
    }

    public bool IsAlerted() { return m_alerted; }

    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid }

    // null while the world has no navmesh.
    public static Pathfinding instance;

    private void Awake()
    {
        instance = this;
    }

    // The navmesh here is flat ground: a path exists between points at most 1 m apart in height,
    // so a player on a rock or ledge cannot be walked to.
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        return System.Math.Abs(from.y - to.y) <= 1f;
    }
}

public class Skills
{
    public enum SkillType { None, Sneak }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    public readonly List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_learned = new Dictionary<SkillType, Skill>();

    public Skills()
    {
        SkillDef sneak = new SkillDef();
        sneak.m_skill = SkillType.Sneak;
        sneak.m_icon = new Sprite();
        sneak.m_icon.name = "Sneak";
        m_skills.Add(sneak);
    }

    public Skill GetSkill(SkillType type)
    {
        Skill skill;
        if (!m_learned.TryGetValue(type, out skill))
        {
            skill = new Skill();
            skill.m_info = m_skills.Find(delegate(SkillDef def) { return def.m_skill == type; });
            m_learned[type] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType type) { return GetSkill(type).m_level; }

    public float GetSkillFactor(SkillType type) { return GetSkillLevel(type) / 100f; }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_isNew;
    // Added to each Sneak gain, 0.5 for +50%.
    public float m_raiseSneak;
    // Fraction of the sneak stamina use added, -0.25 for a quarter less.
    public float m_sneakStaminaUse;

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (skill == Skills.SkillType.Sneak)
            value += m_raiseSneak;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    // Each effect adds its fraction of the base use; with minZero the use stays at or above 0.
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero)
    {
        foreach (StatusEffect effect in m_statusEffects)
            staminaUse += baseStaminaUse * effect.m_sneakStaminaUse;
        if (minZero && staminaUse < 0f)
            staminaUse = 0f;
    }
}

public class Game : MonoBehaviour
{
    // The world's skill gain modifier.
    public static float m_skillGainRate = 1f;

    // The world closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        System.Console.WriteLine("The world closes.");
    }
}

public class Hud : MonoBehaviour
{
    // The local player's effects, copied so that the HUD's additions do not reach the player.
    private void Update()
    {
        List<StatusEffect> effects = new List<StatusEffect>();
        if (Player.m_localPlayer != null)
            effects.AddRange(Player.m_localPlayer.GetSEMan().GetStatusEffects());
        UpdateStatusEffects(effects);
    }

    // Shows each effect with its icon; an effect flagged new flashes once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        if (statusEffects.Count == 0)
            System.Console.WriteLine("HUD: no status effects");
        foreach (StatusEffect effect in statusEffects)
        {
            string icon = effect.m_icon != null ? effect.m_icon.name : "none";
            System.Console.WriteLine("HUD: " + effect.m_name + " [icon " + icon + "]" + (effect.m_isNew ? " new" : ""));
            effect.m_isNew = false;
        }
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();

    // Opens the Compendium: lists the topics, then each text, as rich text renders.
    public void Open()
    {
        UpdateTextsList();
        System.Console.WriteLine("Compendium topics: " + m_texts.Count);
        foreach (TextInfo text in m_texts)
            System.Console.WriteLine("  " + text.m_topic);
        foreach (TextInfo text in m_texts)
            System.Console.WriteLine("== " + text.m_topic + " ==\n" + Regex.Replace(text.m_text, "<[^>]*>", ""));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextsList()
    {
        m_texts.Clear();
        if (Player.m_localPlayer == null)
            return;
        foreach (KeyValuePair<string, string> known in Player.m_localPlayer.m_knownTexts)
            m_texts.Add(new TextInfo(known.Key, known.Value));
    }
}

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public static class ZInput
{
    // The frame's move direction and buttons pressed, set and cleared by the host.
    public static Vector3 s_move;
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();

    public static bool GetButtonDown(string name)
    {
        return s_buttonsDown.Contains(name);
    }
}

public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;

    public bool HasFocus() { return m_hasFocus; }
}

public static class Console
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public static class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public static class Minimap
{
    // Naming a map pin.
    public static bool s_inTextInput;

    public static bool InTextInput() { return s_inTextInput; }
}

public static class Menu
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public class Localization
{
    public static Localization instance;

    public string m_language = "English";
    // Words by token, without the $.
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() { return m_language; }

    // Replaces each $token it knows; others stay as they are.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", delegate(Match match)
        {
            string word;
            return m_words.TryGetValue(match.Groups[1].Value, out word) ? word : match.Value;
        });
    }
}
