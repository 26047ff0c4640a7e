/*
 * Checks that loading fills the config file with every setting, keeps the user's chance, and logs
 * it along with the embedded texture load. The migration test shows the invert reset runs once,
 * only while the marker is absent.
 */
using System.IO;
using Xunit;

namespace RuinedBodies.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ConfigFileGetsEverySettingAndTheUsersValueIsUsed()
        {
            using Session session = new Session("[Ruined Bodies]\nRuinedChancePercent = 35\n");

            // Session wrote only the chance line; the plug-in adds every other key with its
            // default.
            string written = File.ReadAllText(session.ConfigPath);
            foreach (string key in new[]
                     {
                         "RuinedChancePercent = 35", "ReplaceRuinedBodyWithGutsPile = True", "InvertGutsColors = False",
                         "InvertGutsColorsDefaultOffApplied = True", "NameFragment = body",
                         "ExcludedNameFragments = bodycam,body cam,body camera", "LogAllGrabbableSpawns = False",
                         "LogBodyDecisions = True"
                     })
            {
                Assert.Contains(key, written);
            }
            Assert.Contains("Host ruined chance: 35%", session.Log);
            Assert.Contains("loaded embedded guts art texture", session.Log);
        }

        [Fact]
        public void MigrationResetsInvertGutsColorsOnceOnly()
        {
            // An empty Migration section stops Session from adding the marker, so the reset runs
            // and true becomes False.
            using (Session first = new Session("[Visuals]\nInvertGutsColors = true\n[Migration]\n"))
            {
                Assert.Contains("invert texture colours: False", first.Log);
                Assert.Contains("InvertGutsColorsDefaultOffApplied = True", File.ReadAllText(first.ConfigPath));
            }

            using Session second = new Session("[Visuals]\nInvertGutsColors = true\n");
            Assert.Contains("invert texture colours: True", second.Log);
        }
    }
}
