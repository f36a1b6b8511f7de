using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class StoryJobTests
    {
        // The home screen asks for an account once the studio ident is gone: Backspace steps back to
        // the cards, RightArrow goes to STORY, Return opens its slots and Return picks the lit row.
        static string Run(string data, params string[] args)
        {
            Environment.SetEnvironmentVariable("SWING_DATA", data);
            var output = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, UnityPlayer.Program.Main(args));
            }
            finally
            {
                Console.SetOut(was);
            }
            return output.ToString();
        }

        [Fact]
        public void ANewGameInASlotStartsTheOpeningAndASecondRunCarriesOn()
        {
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // NEW GAME (Slot 1): the opening's sketch, then Q picks the hero's side.
                string first = Run(data, "--frames", "1000", "--key", "400:Backspace", "--key", "420:RightArrow",
                                   "--key", "440:Return", "--key", "460:Return", "--key", "880:Q");
                Assert.Contains("[SWING] save · a new story game in Slot 1", first);
                Assert.Contains("[SWING] opening · the sketch on the dark, then his side", first);
                Assert.Contains("[SWING] opening · his side: hero", first);
                Assert.Equal(SwingHomeScreen.Mode.Story, SwingHomeScreen.Chosen);

                // The same SWING_DATA: STORY lights Slot 1 and Return carries it on, with no opening.
                string second = Run(data, "--frames", "600", "--key", "400:Backspace", "--key", "420:RightArrow",
                                    "--key", "440:Return", "--key", "460:Return");
                Assert.Contains("[SWING] save · loaded Slot 1", second);
                Assert.DoesNotContain("[SWING] opening ·", second);
                Assert.Equal(1, SwingSaveGame.Current);
                Assert.True(SwingSaveGame.InStory);
                Assert.Equal(1, SwingStoryOpening.Path);
            }
            finally
            {
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
