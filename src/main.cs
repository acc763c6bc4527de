/*
 * Stealth Opportunity is a BepInEx plugin built around one idea: a spot where enemies are close,
 * none is alerted and none can walk to the player. Every frame, Update reads the training key.
 * Once a second, it surveys nearby enemies and sets StealthHud.Opportunity. A Hud patch reads that
 * flag to add a status icon. A TextsDialog patch builds a Compendium page from a fresh survey and
 * a SneakRate snapshot, and lists it only while the opportunity holds. All parts read the shared
 * static StealthConfig entries, which Awake binds before it applies the patches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Valheim_StealthOpportunity
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class StealthPlugin : BaseUnityPlugin
    {
        public const string GUID    = "Altalix.Valheim_StealthOpportunity";
        public const string NAME    = "Stealth Opportunity";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Seconds between surveys, so the per-enemy work, path queries included, runs once a
        /// second rather than every frame.
        /// </summary>
        private const float SurveyInterval = 1f;

        /// <summary>
        /// Starts at zero, so the first frame with a player surveys at once.
        /// </summary>
        private float m_surveyTimer;

        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Config is bound before PatchAll, so the patched methods never meet unset entries.
            StealthConfig.Bind(Config);
            new Harmony(GUID).PatchAll();
            Log.LogInfo(NAME + " " + VERSION + " ready.");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Cleared so the HUD icon does not remain without a player.
                StealthHud.Opportunity = false;
                return;
            }

            // Keys are ignored while text is typed, so typing the key into chat does not toggle
            // training.
            if (!TypingSomewhere())
            {
                if (StealthConfig.TrainKey.Value.IsDown())
                    SneakTrainer.Toggle();
                else if (SneakTrainer.Active && OtherActionPressed())
                    SneakTrainer.Stop("player action");
            }

            m_surveyTimer -= Time.deltaTime;
            if (m_surveyTimer <= 0f)
            {
                m_surveyTimer = SurveyInterval;
                // Short-circuit skips the survey entirely when both the page and the HUD icon are
                // switched off.
                StealthHud.Opportunity = (StealthConfig.Enabled.Value || StealthConfig.ShowHudStatus.Value)
                    && StealthSurvey.Take(player, true).Opportunity;
            }
        }

        // Using or interacting, and hiding the held items.
        private static bool OtherActionPressed()
        {
            return ZInput.GetButtonDown("Use")  || ZInput.GetButtonDown("JoyUse")
                || ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide");
        }

        // Typing in chat, the console, a text field or a map pin, or the menu is open.
        private static bool TypingSomewhere()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
                return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput())
                return true;
            return Menu.IsVisible();
        }
    }

    /// <summary>
    /// Entries are null until Bind runs from Awake.
    /// </summary>
    public static class StealthConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> PageTitle;

        public static ConfigEntry<bool> ShowHudStatus;
        public static ConfigEntry<string> HudLabel;

        public static ConfigEntry<KeyboardShortcut> TrainKey;
        public static ConfigEntry<float> CircleRadius;
        public static ConfigEntry<float> StopAtStamina;
        public static ConfigEntry<float> ResumeAtStamina;

        public static ConfigEntry<Color> TitleColor, TextColor, GoodColor, MutedColor;

        public static ConfigEntry<bool> LogReport;

        /// <summary>
        /// Section and key names set the layout of the config file. AcceptableValueRange bounds the
        /// numeric entries.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled      = config.Bind("General", "Enabled", true,
                "Master switch for the Compendium page. Train Sneaking keeps working when it is off.");
            PageTitle    = config.Bind("General", "PageTitle", "Stealth Opportunity",
                "Name of the Compendium topic. It is only listed while sneaking here would train at full rate and no nearby enemy can walk to you.");

            ShowHudStatus = config.Bind("HUD", "ShowStatus", true,
                "Show an icon with the Sneak skill picture among the status effects at the top right of the screen (Cold, Rested, Shelter...) while there is a Stealth Opportunity. Checked once a second.");
            HudLabel      = config.Bind("HUD", "Label", "Stealth Opp.",
                "Text under the icon.");

            TrainKey      = config.Bind("Train Sneaking", "ToggleKey", new KeyboardShortcut(KeyCode.F9),
                "Starts or stops Train Sneaking. Any action of yours (moving, attacking, blocking, jumping, crouching, using or interacting, emotes, hotbar) stops it too; switching windows does not.");
            CircleRadius  = config.Bind("Train Sneaking", "CircleRadius", 1.2f,
                new ConfigDescription("Radius in metres of the circle walked around the spot where Train Sneaking started.", new AcceptableValueRange<float>(0.5f, 5f)));
            // StopAtStamina and ResumeAtStamina form a hysteresis band: with the defaults,
            // circling stops at 8% stamina and restarts once it is full again.
            StopAtStamina = config.Bind("Train Sneaking", "StopAtStamina", 0.08f,
                new ConfigDescription("Stop circling when stamina falls to this fraction of the maximum. The game itself stands you up at zero, so keep it above 0.", new AcceptableValueRange<float>(0.02f, 0.9f)));
            ResumeAtStamina = config.Bind("Train Sneaking", "ResumeAtStamina", 1.0f,
                new ConfigDescription("Start circling again once stamina is back to this fraction of the maximum.", new AcceptableValueRange<float>(0.1f, 1f)));

            TitleColor = config.Bind("Colors", "TitleColor", new Color(1f, 0.78f, 0.35f, 1f), "Headings of the page.");
            TextColor  = config.Bind("Colors", "TextColor",  new Color(0.85f, 0.85f, 0.85f, 1f), "Ordinary lines.");
            GoodColor  = config.Bind("Colors", "GoodColor",  new Color(0.45f, 0.85f, 0.40f, 1f), "Factors that help, and the resulting rate.");
            MutedColor = config.Bind("Colors", "MutedColor", new Color(0.60f, 0.60f, 0.60f, 1f), "Explanations and neutral factors.");

            LogReport = config.Bind("Advanced", "LogReport", false, "Write the page to the BepInEx log each time the Compendium is opened, with the reason when it is not listed.");
        }
    }

    // ------------------------------------------------------------------ Stealth Opportunity

    internal sealed class Watcher
    {
        /// <summary>
        /// One enemy inside stealth range. Reachable stays false unless paths were checked.
        /// </summary>
        public Character Character;
        public float Distance;
        public bool Alerted;
        public bool Flying;
        public bool Reachable;
    }

    /// <summary>
    /// Snapshot of enemies around the player at the moment Take ran.
    /// </summary>
    internal sealed class StealthSurvey
    {
        public readonly List<Watcher> InRange = new List<Watcher>();
        public bool AnyAlerted;
        public bool AnyReachable;
        public bool PathfindingMissing;

        // Enemies closer than this count as in range even when their view range is shorter.
        private const float MinStealthRange = 10f;

        /// Sneak trains at full rate while an enemy is in range and none of them is alerted.
        public bool FullRate
        {
            get { return InRange.Count > 0 && !AnyAlerted; }
        }

        /// <summary>
        /// With checkPaths false, Reachable and PathfindingMissing stay false, so Opportunity then
        /// equals FullRate.
        /// </summary>
        public bool Opportunity
        {
            get { return FullRate && !AnyReachable && !PathfindingMissing; }
        }

        /// <summary>
        /// Walks every BaseAI instance and keeps enemies of the player near enough to count.
        /// </summary>
        public static StealthSurvey Take(Player player, bool checkPaths)
        {
            StealthSurvey result = new StealthSurvey();
            Vector3 at = player.transform.position;

            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null)
                    continue;
                Character character = ai.GetComponent<Character>();
                if (character == null || !BaseAI.IsEnemy(player, character))
                    continue;

                float distance = Vector3.Distance(at, ai.transform.position);
                // An enemy is dropped only when it is beyond both its view range and 10 m. With a
                // 30 m view, an enemy at 20 m counts. With a 5 m view, one at 8 m counts and one
                // at 12 m does not.
                if (distance >= ai.m_viewRange && distance >= MinStealthRange)
                    continue;

                Watcher watcher = new Watcher();
                watcher.Character = character;
                watcher.Distance  = distance;
                watcher.Alerted   = ai.IsAlerted();
                watcher.Flying    = character.IsFlying();

                if (checkPaths)
                {
                    // Flying enemies count as reachable without a path query.
                    if (watcher.Flying)
                        watcher.Reachable = true;
                    else if (Pathfinding.instance == null)
                        result.PathfindingMissing = true;
                    else
                        watcher.Reachable = Pathfinding.instance.HavePath(
                            ai.transform.position, at, ai.m_pathAgentType);
                }

                // OR-accumulated, so a single alerted or reachable enemy decides the flag.
                result.AnyAlerted   |= watcher.Alerted;
                result.AnyReachable |= watcher.Reachable;
                result.InRange.Add(watcher);
            }

            // Nearest first, the order the page lists them in.
            result.InRange.Sort(delegate(Watcher a, Watcher b) { return a.Distance.CompareTo(b.Distance); });
            return result;
        }
    }

    /// <summary>
    /// UI strings keyed by short ids. French is used only when the game's selected language is
    /// exactly "French", English otherwise.
    /// </summary>
    internal static class StealthWords
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "intro",       "Enemies are close, none is alerted and none can walk to you: sneaking here trains at full rate, in safety." },
            { "watchers",    "Enemies in stealth range" },
            { "nopath",      "no path to you" },
            { "rate",        "Sneak experience rate" },
            { "tick",        "One gain per second spent moving while crouched (the timer only runs while you sneak, standing still pauses it)." },
            { "step",        "Sneak skill step" },
            { "range",       "Enemy in stealth range" },
            { "range_note",  "x0.1 with no enemy near, or with one alerted" },
            { "effects",     "Status effects" },
            { "effects_none","none of yours changes Sneak gain" },
            { "world",       "World skill gain rate" },
            { "world_note",  "world modifier" },
            { "gain",        "Gain per second of sneaking" },
            { "level",       "Level {0} to {1}: {2} / {3}, about {4} of sneaking" },
            { "maxed",       "Sneak is at 100, it cannot rise any more." },
            { "stamina",     "Stamina while sneaking" },
            { "drain",       "{0}/s: base {1}, skill x{2}, equipment {3}, effects {4}" },
            { "bar",         "A full bar ({0}) lasts {1} of sneaking; no regeneration while you sneak." },
            { "train",       "Train Sneaking: press {0} to walk small circles here until stamina runs low, rest, and start again." },
            { "train_on",        "Train Sneaking: on" },
            { "train_on_low",    "Train Sneaking: on (no enemy in stealth range: x0.1)" },
            { "train_off",       "Train Sneaking: off" },
            { "train_cant",      "Train Sneaking: not possible now" }
        };

        private static readonly Dictionary<string, string> French = new Dictionary<string, string>
        {
            { "intro",       "Des ennemis sont proches, aucun n'est en alerte et aucun ne peut marcher jusqu'a vous : se faufiler ici entraine a plein rythme, sans risque." },
            { "watchers",    "Ennemis a portee de discretion" },
            { "nopath",      "aucun chemin jusqu'a vous" },
            { "rate",        "Rythme de l'experience de Discretion" },
            { "tick",        "Un gain par seconde passee a marcher accroupi (le minuteur ne tourne que pendant la marche accroupie, s'arreter le met en pause)." },
            { "step",        "Pas de la competence Discretion" },
            { "range",       "Ennemi a portee de discretion" },
            { "range_note",  "x0,1 sans ennemi proche, ou si l'un d'eux est en alerte" },
            { "effects",     "Effets en cours" },
            { "effects_none","aucun des votres ne change le gain de Discretion" },
            { "world",       "Taux de gain du monde" },
            { "world_note",  "modificateur du monde" },
            { "gain",        "Gain par seconde de marche accroupie" },
            { "level",       "Niveau {0} vers {1} : {2} / {3}, environ {4} de marche accroupie" },
            { "maxed",       "Discretion est a 100, elle ne peut plus monter." },
            { "stamina",     "Endurance en marche accroupie" },
            { "drain",       "{0}/s : base {1}, competence x{2}, equipement {3}, effets {4}" },
            { "bar",         "Une barre pleine ({0}) dure {1} de marche accroupie ; pas de regeneration pendant ce temps." },
            { "train",       "Train Sneaking : {0} fait tourner le personnage en petits cercles ici jusqu'a presque plus d'endurance, puis il attend qu'elle remonte et recommence." },
            { "train_on",        "Train Sneaking : actif" },
            { "train_on_low",    "Train Sneaking : actif (aucun ennemi a portee : x0,1)" },
            { "train_off",       "Train Sneaking : arrete" },
            { "train_cant",      "Train Sneaking : impossible ici" }
        };

        private static bool IsFrench()
        {
            return Localization.instance != null
                && Localization.instance.GetSelectedLanguage() == "French";
        }

        public static string Get(string key)
        {
            string value;
            // A missing key returns the key itself, so a typo shows up as the id rather than
            // failing.
            return (IsFrench() ? French : English).TryGetValue(key, out value) ? value : key;
        }

        public static string Format(string key, params object[] args)
        {
            // Arguments arrive as already formatted strings or ints, so only the placeholders are
            // filled here.
            return string.Format(Get(key), args);
        }
    }

    internal static class StealthReport
    {
        /// null when there is no opportunity. whyNot then explains why, for the log.
        public static string Build(out string whyNot)
        {
            whyNot = null;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                whyNot = "no local player";
                return null;
            }

            // A fresh survey with path checks, rather than the once-a-second HUD flag, so the page
            // matches the moment it is opened.
            StealthSurvey survey = StealthSurvey.Take(player, true);
            if (!survey.Opportunity)
            {
                // Reasons are tested in order and the first match wins. Once the earlier three
                // fail, the only remaining cause is a reachable enemy.
                whyNot = survey.InRange.Count == 0 ? "no enemy in stealth range"
                       : survey.AnyAlerted         ? "an enemy in range is alerted"
                       : survey.PathfindingMissing ? "pathfinding not ready"
                       :                             "an enemy in range has a path to you";
                return null;
            }

            // fullRate is true because an opportunity implies FullRate.
            SneakRate rate = SneakRate.Read(player, true);

            Color text      = StealthConfig.TextColor.Value;
            Color muted     = StealthConfig.MutedColor.Value;
            Color good      = StealthConfig.GoodColor.Value;

            StringBuilder page = new StringBuilder(1024);
            page.Append(Colored(text, StealthWords.Get("intro"))).Append("\n\n");

            Title(page, "watchers");
            foreach (Watcher watcher in survey.InRange)
            {
                // Every listed enemy gets the "no path" note: reaching this point means none is
                // reachable, and so none is flying.
                page.Append(Colored(text, "  " + Localize(watcher.Character.m_name) + "  " + watcher.Distance.ToString("0") + " m"));
                page.Append(Colored(muted, "  " + StealthWords.Get("nopath"))).Append('\n');
            }
            page.Append('\n');

            Title(page, "rate");
            page.Append(Colored(muted, StealthWords.Get("tick"))).Append('\n');
            Factor(page, "step", rate.Step, null);
            Factor(page, "range", rate.RangeFactor, StealthWords.Get("range_note"));
            if (rate.Effects.Count == 0)
                Factor(page, "effects", rate.EffectFactor, StealthWords.Get("effects_none"));
            else
            {
                StringBuilder each = new StringBuilder();
                foreach (SneakRate.Effect effect in rate.Effects)
                {
                    if (each.Length > 0)
                        each.Append(", ");
                    each.Append(effect.Name).Append(' ').Append(Percent(effect.Bonus));
                }
                Factor(page, "effects", rate.EffectFactor, each.ToString());
            }
            Factor(page, "world", rate.WorldRate, StealthWords.Get("world_note"));
            page.Append(Colored(good, "  = " + StealthWords.Get("gain") + " : " + Number(rate.GainPerTick))).Append('\n');

            if (rate.Maxed)
                page.Append(Colored(muted, StealthWords.Get("maxed"))).Append('\n');
            else
            {
                // Level is floored for display: 20.4 shows as level 20 to 21.
                int level = Mathf.FloorToInt(rate.Level);
                page.Append(Colored(text, StealthWords.Format("level", level, level + 1,
                    Number(rate.Accumulator), Number(rate.Requirement), Duration(rate.SecondsToLevel))))
                    .Append('\n');
            }
            page.Append('\n');

            Title(page, "stamina");
            page.Append(Colored(text, StealthWords.Format("drain",
                Number(rate.DrainPerSecond), Number(player.m_sneakStaminaDrain),
                Number(rate.StaminaSkillFactor), Percent(rate.StaminaEquipment), Percent(rate.StaminaEffects))))
                .Append('\n');
            page.Append(Colored(text, StealthWords.Format("bar",
                Mathf.RoundToInt(rate.MaxStamina), Duration(rate.SecondsPerBar))))
                .Append('\n');
            page.Append('\n');
            // Uses the key's BepInEx KeyboardShortcut text.
            page.Append(Colored(muted, StealthWords.Format("train", StealthConfig.TrainKey.Value.ToString())));
            return page.ToString();
        }

        private static void Title(StringBuilder page, string key)
        {
            page.Append(Colored(StealthConfig.TitleColor.Value, StealthWords.Get(key))).Append('\n');
        }

        /// <summary>
        /// Color by effect on the rate: about 1 uses the text color, above 1 the good color, below
        /// 1 the muted color, as with the 0.1 range factor.
        /// </summary>
        private static void Factor(StringBuilder page, string key, float value, string note)
        {
            Color color = Mathf.Approximately(value, 1f) ? StealthConfig.TextColor.Value
                        : value > 1f                     ? StealthConfig.GoodColor.Value
                        :                                  StealthConfig.MutedColor.Value;
            page.Append(Colored(color, "  x" + Number(value) + "  " + StealthWords.Get(key)));
            if (!string.IsNullOrEmpty(note))
                page.Append(Colored(StealthConfig.MutedColor.Value, "  (" + note + ")"));
            page.Append('\n');
        }

        private static string Number(float value)
        {
            // Invariant culture keeps the decimal point whatever the system locale: 12.34 gives
            // "12.3", 1.5 gives "1.5".
            return value.ToString(value >= 10f ? "0.#" : "0.##", CultureInfo.InvariantCulture);
        }

        private static string Percent(float fraction)
        {
            // 0.25 gives "+25%", -0.2 gives "-20%", and zero gives "+0%".
            int whole = Mathf.RoundToInt(fraction * 100f);
            return (whole >= 0 ? "+" : "") + whole + "%";
        }

        private static string Duration(float seconds)
        {
            // Infinite times, such as zero gain or zero drain, print as "-".
            if (float.IsInfinity(seconds) || float.IsNaN(seconds))
                return "-";
            // Rounded up, then formatted: 45.2 gives "46 s", 125 gives "2:05", and 3725 gives
            // "1h02".
            int total = Mathf.CeilToInt(seconds);
            if (total >= 3600)
                return (total / 3600) + "h" + ((total % 3600) / 60).ToString("00");
            if (total < 60)
                return total + " s";
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        private static string Colored(Color color, string text)
        {
            // A Unity rich-text tag with RGB hex. Alpha is dropped.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        private static string Localize(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }
    }

    /// <summary>
    /// Runs after the Compendium rebuilds its topic list, so the page is rebuilt each time the list
    /// is.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    internal static class TextsDialogUpdateTextsListPatch
    {
        /// <summary>
        /// Private list of topics, reached by reflection. If it is not found, the postfix does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo TextsField = AccessTools.Field(typeof(TextsDialog), "m_texts");

        private static void Postfix(TextsDialog __instance)
        {
            if (!StealthConfig.Enabled.Value)
                return;
            List<TextsDialog.TextInfo> texts = TextsField == null
                ? null : TextsField.GetValue(__instance) as List<TextsDialog.TextInfo>;
            if (texts == null)
                return;

            string whyNot;
            string body = StealthReport.Build(out whyNot);
            // Logging happens before the null check, so the reason is logged when no page is
            // added.
            if (StealthConfig.LogReport.Value)
                StealthPlugin.Log.LogInfo(body != null ? body : "No Stealth Opportunity: " + whyNot + ".");
            if (body == null)
                return;

            // Inserted as the second topic, or as the first when the list is empty.
            texts.Insert(Mathf.Min(1, texts.Count), new TextsDialog.TextInfo(StealthConfig.PageTitle.Value, body));
        }
    }

    /// <summary>
    /// Injects one shared, synthetic StatusEffect into the list the HUD is about to draw while
    /// Opportunity is set.
    /// </summary>
    internal static class StealthHud
    {
        private static StatusEffect s_effect;
        /// <summary>
        /// True while the icon was shown on the previous call. It sets m_isNew only when the icon
        /// appears after being hidden.
        /// </summary>
        private static bool s_wasShown;

        public static bool Opportunity;

        public static void AddTo(List<StatusEffect> effects)
        {
            bool wanted = Opportunity && StealthConfig.ShowHudStatus.Value;
            if (!wanted)
            {
                // Resetting here makes the next appearance count as new again.
                s_wasShown = false;
                return;
            }
            StatusEffect effect = GetEffect();
            // No icon is available without a local player or its Sneak skill definition, so
            // nothing is added.
            if (effect == null)
                return;

            // The label is reapplied each call, so config edits show at once.
            effect.m_name = StealthConfig.HudLabel.Value;
            if (!s_wasShown)
            {
                effect.m_isNew = true;
                s_wasShown = true;
            }
            effects.Add(effect);
        }

        /// <summary>
        /// Unity's null check on the sprite also catches a destroyed icon, so the icon is fetched
        /// again while the effect object is reused.
        /// </summary>
        private static StatusEffect GetEffect()
        {
            if (s_effect != null && s_effect.m_icon != null)
                return s_effect;

            Sprite icon = SneakIcon();
            if (icon == null)
                return null;
            if (s_effect == null)
            {
                s_effect = ScriptableObject.CreateInstance<StatusEffect>();
                s_effect.name = "SE_StealthOpportunity";
                // Kept across scene loads, so the single instance survives world changes.
                UnityEngine.Object.DontDestroyOnLoad(s_effect);
            }
            s_effect.m_icon = icon;
            s_effect.m_ttl = 0f;
            return s_effect;
        }

        /// <summary>
        /// Takes the Sneak icon from the local player's skill definitions.
        /// </summary>
        private static Sprite SneakIcon()
        {
            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (skills == null)
                return null;
            foreach (Skills.SkillDef skill in skills.m_skills)
            {
                if (skill.m_skill == Skills.SkillType.Sneak)
                    return skill.m_icon;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class HudUpdateStatusEffectsPatch
    {
        /// <summary>
        /// The parameter name must match the patched method's for Harmony to pass the list in.
        /// </summary>
        private static void Prefix(List<StatusEffect> statusEffects)
        {
            StealthHud.AddTo(statusEffects);
        }
    }
}
