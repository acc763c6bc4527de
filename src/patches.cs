/*
 * Harmony patches and a small state machine that walk the local player in a crouched circle to
 * train Sneak. The SetControls prefix sees the raw inputs and stops training on any of them. The
 * postfix then overwrites the private move direction and crouch toggle, so training movement
 * replaces what the game just set. Item use, emotes and closing the world also stop it.
 * SneakTrainer switches between circling and resting on two stamina thresholds, and keeps its
 * centre, turn direction and phase in static fields that Start sets.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Valheim_StealthOpportunity
{
    /// <summary>
    /// Stops Train Sneaking on any input of the player, and drives the crouched
    /// circle once the game has taken the controls.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class PlayerSetControlsPatch
    {
        private static void Prefix(Player __instance, Vector3 movedir, bool attack, bool attackHold,
            bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
            bool jump, bool crouch, bool run, bool autoRun, bool dodge)
        {
            if (!SneakTrainer.Active || __instance != Player.m_localPlayer)
                return;
            // Inputs are checked before the game applies them, so any real stick or button stops
            // training.
            if (SneakTrainer.IsUserInput(movedir, attack, attackHold, secondaryAttack, secondaryAttackHold,
                block, blockHold, jump, crouch, run, autoRun, dodge))
                SneakTrainer.Stop("player input");
        }

        private static void Postfix(Player __instance)
        {
            if (!SneakTrainer.Active || __instance != Player.m_localPlayer)
                return;
            // Runs after SetControls, so the move direction written here is the one that stays.
            SneakTrainer.Drive(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class HumanoidUseItemPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            if (SneakTrainer.Active && __instance == Player.m_localPlayer)
                SneakTrainer.Stop("item used");
        }
    }

    [HarmonyPatch(typeof(Player), "StartEmote")]
    internal static class PlayerStartEmotePatch
    {
        private static void Prefix(Player __instance)
        {
            if (SneakTrainer.Active && __instance == Player.m_localPlayer)
                SneakTrainer.Stop("emote");
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class GameOnDestroyPatch
    {
        private static void Postfix()
        {
            // Stop does nothing when training is already off.
            SneakTrainer.Stop("world closed");
        }
    }

    /// <summary>
    /// Walks a crouched circle around the spot where the key was pressed, resting
    /// while stamina fills again and circling once more when it is back.
    /// </summary>
    internal static class SneakTrainer
    {
        private enum Phase { Circling, Resting }

        /// <summary>
        /// Writable references to private fields, assigned through the returned ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled =
            AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");

        private static Phase s_phase;
        private static Vector3 s_center;
        /// <summary>
        /// +1 or -1 picks the direction round the circle. Start chooses it at random.
        /// </summary>
        private static float s_turn = 1f;

        public static bool Active { get; private set; }

        public static void Toggle()
        {
            if (Active)
                Stop("key");
            else
                Start();
        }

        private static void Start()
        {
            Player player = Player.m_localPlayer;
            if (player == null || CannotTrain(player))
            {
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, StealthWords.Get("train_cant"));
                return;
            }
            Active = true;
            // Cleared so auto-run does not carry the player off the circle.
            player.m_autoRun = false;
            s_center = player.transform.position;
            s_turn   = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            // Starts resting if stamina is already at the stop threshold: with 100 maximum and
            // 0.08, stamina of 5 begins Resting.
            s_phase  = player.GetStamina() > player.GetMaxStamina() * StealthConfig.StopAtStamina.Value
                ? Phase.Circling : Phase.Resting;
            // Paths are not checked; the result only picks the on-screen message.
            bool full = StealthSurvey.Take(player, false).FullRate;
            player.Message(MessageHud.MessageType.Center, StealthWords.Get(full ? "train_on" : "train_on_low"));
            StealthPlugin.Log.LogInfo("Train Sneaking on, full rate: " + full + ".");
        }

        public static void Stop(string reason)
        {
            if (!Active)
                return;
            Active = false;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Zeroed so the player stops walking once training ends.
                MoveDir(player) = Vector3.zero;
                player.Message(MessageHud.MessageType.Center, StealthWords.Get("train_off"));
            }
            StealthPlugin.Log.LogInfo("Train Sneaking off: " + reason + ".");
        }

        private static bool CannotTrain(Player player)
        {
            return player.IsDead() || player.IsSwimming() || player.IsTeleporting() || player.InPlaceMode()
                || player.IsAttached() || player.InBed() || player.IsRiding() || player.IsFlying();
        }

        public static bool IsUserInput(Vector3 movedir, bool attack, bool attackHold,
            bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
            bool jump, bool crouch, bool run, bool autoRun, bool dodge)
        {
            // Non-short-circuit ORs evaluate every flag. The 0.0001 squared threshold, a length of
            // 0.01, ignores a tiny stick drift.
            return movedir.sqrMagnitude > 0.0001f
                | attack | attackHold | secondaryAttack | secondaryAttackHold | block | blockHold
                | jump | crouch | run | autoRun | dodge;
        }

        public static void Drive(Player player)
        {
            if (CannotTrain(player))
            {
                Stop("cannot sneak here any more");
                return;
            }

            float stamina = player.GetStamina();
            float max = player.GetMaxStamina();

            // With 100 maximum, 0.08 and 1.0, circling stops at 8 stamina and resumes at 99.99,
            // thanks to the 0.01 tolerance.
            bool startResting = s_phase == Phase.Circling && stamina <= max * StealthConfig.StopAtStamina.Value;
            bool resumeCircling = s_phase == Phase.Resting && stamina >= max * StealthConfig.ResumeAtStamina.Value - 0.01f;
            if (startResting)
                s_phase = Phase.Resting;
            else if (resumeCircling)
                s_phase = Phase.Circling;

            // The crouch is set again only while there is stamina to sneak with.
            if (!CrouchToggled(player) && player.HaveStamina())
                CrouchToggled(player) = true;

            MoveDir(player) = s_phase == Phase.Circling ? CircleDirection(player) : Vector3.zero;
        }

        private static Vector3 CircleDirection(Player player)
        {
            Vector3 offset = player.transform.position - s_center;
            offset.y = 0f;
            float distance = offset.magnitude;
            // At the exact centre, the player's right is used as the outward direction.
            Vector3 outward = distance > 0.01f ? offset / distance : player.transform.right;

            // Horizontal perpendicular to outward, giving the walking direction round the circle.
            Vector3 tangent = Vector3.Cross(Vector3.up, outward) * s_turn;

            // Steer back towards the circle's radius.
            float radius = StealthConfig.CircleRadius.Value;
            // With radius 1.2 and distance 1.8, drift is 0.5 and pulls inward by 0.75. At the
            // centre it is -1 and pushes outward. Normalizing keeps the speed constant.
            float drift  = Mathf.Clamp((distance - radius) / radius, -1f, 1f);
            return (tangent - outward * drift * 1.5f).normalized;
        }
    }
}
