/*
 * Checks the configuration's version migration. A file of defaults is written and some of its
 * lines are edited as a user would edit them. A fresh ModConfig then reads the file, resetting the
 * entries listed for the old version and keeping the others.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace OGWoodenDoll.Tests
{
    public class ConfigRulesTests
    {
        // A file of defaults with some lines edited, read again.
        private static ModConfig Edited(params (string Key, string Value)[] edits)
        {
            string path = Game.TempFile();
            new ModConfig(new ConfigFile(path, false));
            string text = File.ReadAllText(path);
            foreach ((string key, string value) in edits)
            {
                // The multiline anchors replace each whole line that starts with the key, so the
                // new value takes the place of the written default. Keys go into the pattern
                // unescaped, which these plain names allow.
                text = Regex.Replace(text, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline);
            }
            File.WriteAllText(path, text);
            return new ModConfig(new ConfigFile(path, false));
        }

        [Fact]
        public void Version2ResetsItsListedEntriesAndKeepsTheRest()
        {
            ModConfig cfg = Edited(("ConfigVersion", "2"), ("RunSpeedMultiplier", "3"), ("DetectionRange", "30"),
                ("SpawnRarity", "55"));
            Assert.Equal((1.4f, 15f, 55, 4),
                (cfg.RunSpeedMultiplier.Value, cfg.DetectionRange.Value, cfg.SpawnRarity.Value, cfg.ConfigVersion.Value));
            Assert.Contains("ConfigVersion = 4", File.ReadAllText(cfg.ConfigVersion.ConfigFile.ConfigFilePath));
        }

        [Fact]
        public void Version3ResetsOnlyItsShorterList()
        {
            ModConfig cfg = Edited(("ConfigVersion", "3"), ("RunSpeedMultiplier", "3"), ("TwerkCooldown", "20"),
                ("DetectionRange", "30"));
            // From version 3, RunSpeedMultiplier and TwerkCooldown return to 1.4 and 8, while
            // DetectionRange keeps the 30 that version 2 would have reset to 15.
            Assert.Equal((1.4f, 8f, 30f), (cfg.RunSpeedMultiplier.Value, cfg.TwerkCooldown.Value, cfg.DetectionRange.Value));
        }
    }
}
