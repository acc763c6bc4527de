/*
 * Drives the Train Sneaking key through Scene: once started, the player rounds in circles,
 * crouched, until stamina runs low, then rests and waits for a full bar. A second key press, any
 * player input, a closed world or a state that prevents sneaking ends the round with a logged
 * reason. The key does nothing while the player is typing and refuses to start when sneaking is
 * impossible.
 */
using UnityEngine;
using Xunit;

namespace StealthOpportunity.Tests
{
    public class TrainSneakingTests
    {
        [Fact]
        public void RoundCirclesCrouchedRestsAtTheStopFractionResumesWhenFullAndStopsOnTheKey()
        {
            // The key is pressed for one frame, and the round starts in that frame.
            string seen = Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "key F8", "wait 0.02");
            Assert.Contains("[Center] Train Sneaking: on\n", seen);

            Player player = Player.m_localPlayer;
            Vector3 center = player.transform.position;
            Vector3 last = center;
            float restedAt = -1f;
            float resumedAt = -1f;
            // 16 s: the bar of 100 drains to 8 at 10 a second, then fills at 20 a second.
            for (int frame = 0; frame < 800; frame++)
            {
                // Each pass runs one frame of 0.02 s, so 800 passes make 16 s.
                Scene.Run("wait 0.02");
                bool moved = Vector3.Distance(player.transform.position, last) > 0.001f;
                last = player.transform.position;
                Assert.True(player.IsCrouching());
                // Spiralling out from the start, on the circle's radius (5, the most the setting
                // allows) after 8 s.
                if (frame > 400 && moved)
                    Assert.InRange(Vector3.Distance(player.transform.position, center), 4.75f, 5.25f);
                // The stamina of the first frame without movement marks where the rest began.
                if (!moved && restedAt < 0f)
                    restedAt = player.GetStamina();
                // The first moving frame after the rest gives the stamina at which rounding
                // resumed.
                if (moved && restedAt >= 0f && resumedAt < 0f)
                    resumedAt = player.GetStamina();
            }
            // Stops when 8 or less is left, regaining 0.4 in that frame; resumes once full.
            Assert.InRange(restedAt, 8.2f, 8.4f);
            Assert.InRange(resumedAt, 99.7f, 99.9f);

            seen = Scene.Run("key F8", "wait 0.02");
            Assert.Contains("[Center] Train Sneaking: off\n", seen);
            Assert.Contains("Train Sneaking off: key.", seen);
        }

        [Theory]
        [InlineData("move 1 0", "player input")]
        [InlineData("button Use", "player action")]
        [InlineData("use Mead", "item used")]
        [InlineData("emote wave", "emote")]
        [InlineData("quit", "world closed")]
        [InlineData("state swimming on", "cannot sneak here any more")]
        public void RoundStops(string command, string reason)
        {
            // "wait 1" gives 50 frames of rounding before the stopping command, which then has two
            // frames to take effect.
            Scene.Play("player 0 3 0", "enemy Greyling 6 0 0", "key F8", "wait 1");
            string seen = Scene.Run(command, "wait 0.04");
            Assert.Contains("[Center] Train Sneaking: off\n", seen);
            Assert.Contains("Train Sneaking off: " + reason + ".\n", seen);
        }

        [Theory]
        [InlineData("state swimming on", "[Center] Train Sneaking: not possible now\n")]
        [InlineData("typing chat", null)]
        [InlineData("typing menu", null)]
        [InlineData("stamina 100", "[Center] Train Sneaking: on (no enemy in stealth range: x0.1)\n")]
        public void KeyStartsOnlyWhenThePlayerCanSneakAndIsNotTyping(string command, string message)
        {
            string seen = Scene.Play("player 0 3 0", command, "key F8", "wait 0.02");
            if (message == null)
                Assert.DoesNotContain("Train Sneaking", seen);
            else
                Assert.Contains(message, seen);
        }
    }
}
