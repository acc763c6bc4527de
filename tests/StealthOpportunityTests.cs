/*
 * Runs scenes through Scene.Play and Scene.Run and matches the printed text, to check when the HUD
 * icon shows, what the Compendium page holds in each case, and what reason the log gives when
 * there is no page. Settings that a test changes are shared through StealthConfig, so each test
 * sets them back in a finally block.
 */
using Valheim_StealthOpportunity;
using Xunit;

namespace StealthOpportunity.Tests
{
    public class StealthOpportunityTests
    {
        private const string Icon = "HUD: Stealth Opp. [icon Sneak]";

        [Fact]
        public void IconShowsForAnEnemyThatCannotReachTheRockAndIsNewEachTimeItReappears()
        {
            string seen = Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "wait 1.02", "hud", "hud");
            // 51 frames pass before the first hud. The first HUD line carries " new" and the next
            // one for the same icon does not.
            Assert.Contains(Icon + " new\n> hud\n" + Icon + "\n", seen);

            // Down on the ground the enemy can walk to the player.
            Assert.Contains("HUD: no status effects", Scene.Run("player 0 0 0", "wait 1.02", "hud"));
            // Moving the player back up onto the rock makes the icon new again.
            Assert.Contains(Icon + " new\n", Scene.Run("player 0 3 0", "wait 1.02", "hud"));
        }

        [Theory]
        [InlineData("enemy Troll 0 0 7 alerted")]
        [InlineData("enemy Deathsquito 2 4 0 flying")]
        public void IconHidesWhenAnAlertedOrFlyingEnemyIsInRange(string enemy)
        {
            Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "wait 1.02");
            Assert.Contains("HUD: no status effects", Scene.Run(enemy, "wait 1.02", "hud"));
        }

        [Fact]
        public void IconHidesWithoutALocalPlayerAndWithShowStatusOff()
        {
            Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "wait 1.02");
            // The local player is cleared directly, without a command, to show the HUD with no
            // player.
            Player.m_localPlayer = null;
            Assert.Contains("HUD: no status effects", Scene.Run("wait 0.02", "hud"));

            StealthConfig.ShowHudStatus.Value = false;
            try
            {
                Assert.Contains("HUD: no status effects", Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "wait 1.02", "hud"));
            }
            finally
            {
                StealthConfig.ShowHudStatus.Value = true;
            }
        }

        [Fact]
        public void PageIsTheSecondTopicAndShowsEnemiesRateProgressStaminaAndKey()
        {
            // The player is at (0, 3, 0). The Troll at (0, 0, -5) is sqrt(9 + 25) = 5.8 m away,
            // shown as 6 m, and the Greyling at (8, 0, 0) is sqrt(64 + 9) = 8.5 m, shown as 9 m.
            // The page lists the nearer one first.
            string page = Scene.Play("player 0 3 0", "enemy Greyling 8 0 0", "enemy Troll 0 0 -5 view=6",
                "text Intro Welcome.", "text Boss Beware.", "effect Mead raise=0.5 stamina=-0.25", "effect Tonic raise=0.25",
                "world 2", "skill 20 4.5", "compendium");

            Assert.Contains("Compendium topics: 3\n  Intro\n  Stealth Opportunity\n  Boss\n", page);
            Assert.Contains("  Troll  6 m  no path to you\n  Greyling  9 m  no path to you\n", page);
            Assert.Contains("  x1  Sneak skill step\n  x1  Enemy in stealth range", page);
            // The effects add up: 1 + 0.5 + 0.25 = 1.75. Then 1 × 1 × 1.75 × 2 = 3.5 gain per
            // second.
            Assert.Contains("  x1.75  Status effects  (Mead +50%, Tonic +25%)\n  x2  World skill gain rate", page);
            Assert.Contains("  = Gain per second of sneaking : 3.5\n", page);
            // 48.6 - 4.5 = 44.1 is still needed, and 44.1 / 3.5 = 12.6, shown as about 13 s.
            Assert.Contains("Level 20 to 21: 4.5 / 48.6, about 13 s of sneaking\n", page);
            Assert.Contains("4.98/s: base 10, skill x0.66, equipment +0%, effects -25%\n", page);
            Assert.Contains("A full bar (100) lasts 21 s of sneaking", page);
            Assert.Contains("press F8 to walk small circles", page);
        }

        [Theory]
        [InlineData("language French", "Ennemis a portee de discretion\n")]
        [InlineData("skill 100", "Sneak is at 100, it cannot rise any more.\n")]
        public void PageFollowsLanguageAndLevel(string command, string line)
        {
            Assert.Contains(line, Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", command, "compendium"));
        }

        [Fact]
        public void NoPageWhenTheCompendiumPageIsDisabled()
        {
            StealthConfig.Enabled.Value = false;
            try
            {
                Assert.Contains("Compendium topics: 0\n", Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "compendium"));
            }
            finally
            {
                StealthConfig.Enabled.Value = true;
            }
        }

        // The stealth range is the view range or 10 m, whichever is longer; the log tells why
        // there is no page.
        [Theory]
        [InlineData("enemy Greyling 9.4 0 0 view=6", null)]
        [InlineData("enemy Greyling 20 0 0 view=30", null)]
        [InlineData("enemy Greyling 9.6 0 0 view=6", "no enemy in stealth range")]
        [InlineData("enemy Greyling 6 0 0 alerted", "an enemy in range is alerted")]
        [InlineData("enemy Greyling 6 0 0;nopath", "pathfinding not ready")]
        [InlineData("enemy Greyling 6 0 0;enemy Troll 0 2.5 6", "an enemy in range has a path to you")]
        public void LogGivesThePageOrWhyThereIsNone(string commands, string reason)
        {
            StealthConfig.LogReport.Value = true;
            try
            {
                Scene.Play("player 0 3 0");
                // A case holds several commands separated by semicolons, and each one runs in the
                // same scene.
                Scene.Run(commands.Split(';'));
                string seen = Scene.Run("compendium");
                if (reason == null)
                    Assert.Contains("[Info   :Stealth Opportunity] <color=", seen);
                else
                    Assert.Contains("[Info   :Stealth Opportunity] No Stealth Opportunity: " + reason + ".\n", seen);
                // The page is listed exactly in the cases that give no reason.
                Assert.Equal(reason == null, seen.Contains("  Stealth Opportunity\n"));
            }
            finally
            {
                StealthConfig.LogReport.Value = false;
            }
        }
    }
}
