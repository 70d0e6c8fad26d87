/*
 * Checks that starting a round writes all 23 settings to the plugin's config file with their
 * defaults, while a value given beforehand, Health = 9, survives both in the file and in
 * Plugin.Cfg.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Taldatec.Tests
{
    public class StartTests : WorldTest
    {
        [Fact]
        public void Start_WritesEverySettingWithItsDefaultAndKeepsAValueAlreadyInTheFile()
        {
            StartRound("[Stats]", "Health = 9");

            string[] lines = File.ReadAllLines(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"));
            // Settings are the non-comment lines that contain " = ".
            string[] settings = lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            Assert.Equal(23, settings.Length);
            Assert.Contains("MonsterName = Taldatec", settings);
            Assert.Contains("SpawnWeight = 30", settings);
            Assert.Contains("Health = 9", settings);
            Assert.Equal(9, Plugin.Cfg.Health.Value);
            Assert.Equal(2f, Plugin.Cfg.VoiceVolume.Value);
        }
    }
}
