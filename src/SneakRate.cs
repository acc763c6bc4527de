/*
 * Gathers the inputs of the local player's Sneak skill gain and sneaking stamina drain into one
 * snapshot, and derives time to the next level and seconds per full stamina bar. Read fills every
 * field in a single pass. The game's private GetSkill is reached through reflection, and the level
 * lookup is the fallback when that call gives nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Valheim_StealthOpportunity
{
    /// <summary>
    /// The factors multiplied together for each gain of the Sneak skill, the progress
    /// towards the next level, and the stamina drain while sneaking.
    /// </summary>
    internal sealed class SneakRate
    {
        /// <summary>
        /// Multiplied together, with WorldRate, into GainPerTick.
        /// </summary>
        public float Step;
        public float RangeFactor;
        public float EffectFactor;

        /// <summary>
        /// One entry per status effect whose Sneak bonus is not about zero.
        /// </summary>
        public readonly List<Effect> Effects = new List<Effect>();

        public float WorldRate;

        public float GainPerTick;

        /// <summary>
        /// Accumulator stays 0 when the skill object could not be read.
        /// </summary>
        public float Level;
        public float Accumulator;
        public float Requirement;
        public bool Maxed;

        public float SkillFactor;

        public float StaminaSkillFactor;
        public float StaminaEquipment;
        public float StaminaEffects;
        public float DrainPerSecond;

        public float MaxStamina;

        /// <summary>
        /// Zero gain, as when Maxed, gives infinity, which the report shows as "-".
        /// </summary>
        public float SecondsToLevel
        {
            get { return GainPerTick > 0f ? (Requirement - Accumulator) / GainPerTick : float.PositiveInfinity; }
        }

        public float SecondsPerBar
        {
            get { return DrainPerSecond > 0f ? MaxStamina / DrainPerSecond : float.PositiveInfinity; }
        }

        public static SneakRate Read(Player player, bool fullRate)
        {
            SneakRate rate = new SneakRate();
            Skills skills = player.GetSkills();

            // Default kept when reflection finds no skill, so gain is computed with a step of 1.
            rate.Step = 1f;
            Skills.Skill sneak = GetSkillMethod == null ? null
                : GetSkillMethod.Invoke(skills, new object[] { Skills.SkillType.Sneak }) as Skills.Skill;
            if (sneak != null)
            {
                rate.Step  = sneak.m_info.m_increseStep;
                rate.Level = sneak.m_level;
                rate.Accumulator = sneak.m_accumulator;
            }
            else
                rate.Level = skills.GetSkillLevel(Skills.SkillType.Sneak);

            // Requirement example: Level 20.4 floors 21.4 to 21, 21^1.5 is about 96.23, times 0.5
            // plus 0.5 gives about 48.62.
            rate.Maxed       = rate.Level >= 100f;
            // Experience needed to reach the next level.
            rate.Requirement = Mathf.Pow(Mathf.Floor(rate.Level + 1f), 1.5f) * 0.5f + 0.5f;

            rate.RangeFactor = fullRate ? 1f : 0.1f;

            // Bonuses add rather than multiply: effects of +0.5 and +0.25 give a factor of 1.75.
            rate.EffectFactor = 1f;
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                float bonus = 0f;
                effect.ModifyRaiseSkill(Skills.SkillType.Sneak, ref bonus);
                if (Mathf.Approximately(bonus, 0f))
                    continue;
                rate.Effects.Add(new Effect { Name = Localize(effect.m_name), Bonus = bonus });
                rate.EffectFactor += bonus;
            }

            rate.WorldRate   = Game.m_skillGainRate;
            // Example: step 1, full range 1, effects 1.5, world 1 gives 1.5 per tick.
            rate.GainPerTick = rate.Maxed ? 0f
                : rate.Step * rate.RangeFactor * rate.EffectFactor * rate.WorldRate;

            rate.SkillFactor = skills.GetSkillFactor(Skills.SkillType.Sneak);
            // 1 - Pow(skillfactor, 0.5) * 0.75.
            rate.StaminaSkillFactor = Mathf.Lerp(1f, 0.25f, Mathf.Pow(rate.SkillFactor, 0.5f));
            float drain = player.m_sneakStaminaDrain * rate.StaminaSkillFactor;
            rate.StaminaEquipment = player.GetEquipmentSneakStaminaModifier();
            drain += drain * rate.StaminaEquipment;
            float beforeEffects = drain;
            player.GetSEMan().ModifySneakStaminaUsage(drain, ref drain, true);
            // Expressed as a fraction change: a drain of 10 lowered to 8 by effects gives -0.2,
            // shown as -20%.
            rate.StaminaEffects = beforeEffects > 0f ? drain / beforeEffects - 1f : 0f;
            rate.DrainPerSecond = drain;

            rate.MaxStamina = player.GetMaxStamina();
            return rate;
        }

        /// <summary>
        /// Resolved once. It stays null if the method is not found, and Read then uses the
        /// fallback.
        /// </summary>
        private static readonly MethodInfo GetSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill");

        /// <summary>
        /// Returns the raw token while no localization instance exists.
        /// </summary>
        private static string Localize(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        public sealed class Effect
        {
            public string Name;
            public float Bonus;
        }
    }
}
