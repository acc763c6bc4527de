/*
 * Checks the state the plugin reached on load, as recorded in the shared Scene: its ready line in
 * the log, F8 read as the train key, a circle radius of 5, and a saved settings file that holds
 * each bound entry under its section with its description line above it.
 */
using System.IO;
using UnityEngine;
using Valheim_StealthOpportunity;
using Xunit;

namespace StealthOpportunity.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadTakesTheSettingsFileKeepsThemInRangeAndWritesEveryEntry()
        {
            Assert.Contains("[Info   :Stealth Opportunity] Stealth Opportunity 1.0.0 ready.", Scene.LoadLog);
            Assert.Equal(KeyCode.F8, StealthConfig.TrainKey.Value.MainKey);
            Assert.Equal(5f, StealthConfig.CircleRadius.Value);

            string saved = File.ReadAllText(Scene.SettingsPath);
            Assert.Contains("ToggleKey = F8\n", saved);
            Assert.Contains("CircleRadius = 5\n", saved);
            Assert.Contains("[HUD]\n\n## Show an icon", saved);
            Assert.Contains("## Text under the icon.\nLabel = Stealth Opp.\n", saved);
            // Colours are saved as eight hex digits, red, green, blue and then alpha.
            Assert.Contains("TitleColor = FFC759FF\n", saved);
            Assert.Contains("LogReport = false\n", saved);
        }
    }
}
