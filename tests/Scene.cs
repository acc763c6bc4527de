using System.IO;
using UnityEngine;
using Xunit;

// The plugin and the game keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StealthOpportunity.Tests
{
    /// <summary>
    /// Plays commands through the start's host. The plugin is loaded once, as the loader does,
    /// from a settings file written before, and each Play begins in a fresh world.
    /// </summary>
    internal static class Scene
    {
        public const string SettingsPath = "BepInEx/config/Altalix.Valheim_StealthOpportunity.cfg";

        private static readonly StringWriter s_output = new StringWriter();
        private static readonly Host s_host;

        /// What loading printed.
        public static readonly string LoadLog;

        static Scene()
        {
            if (Directory.Exists("BepInEx"))
                Directory.Delete("BepInEx", true);
            Directory.CreateDirectory("BepInEx/config");
            // A key of the user's and a radius beyond its range.
            File.WriteAllText(SettingsPath, "[Train Sneaking]\nToggleKey = F8\nCircleRadius = 9\n");
            System.Console.SetOut(s_output);
            s_host = new Host();
            LoadLog = Take();
        }

        public static string Play(params string[] commands)
        {
            // Closing the world ends a round left running; a frame and a HUD update without a
            // player hide the icon left shown.
            s_host.Run("quit");
            s_host.Run("typing none");
            Player.m_localPlayer = null;
            s_host.Run("wait 0.02");
            s_host.Run("hud");
            BaseAI.BaseAIInstances.Clear();
            new GameObject("_ZoneCtrl").AddComponent<Pathfinding>();
            Localization.instance = new Localization();
            Game.m_skillGainRate = 1f;
            Take();
            return Run(commands);
        }

        /// Runs commands in the current world and returns what the player would see.
        public static string Run(params string[] commands)
        {
            foreach (string command in commands)
                s_host.Run(command);
            return Take();
        }

        private static string Take()
        {
            string seen = s_output.ToString();
            s_output.GetStringBuilder().Clear();
            return seen;
        }
    }
}
