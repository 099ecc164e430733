/*
 * Starts the plug-in in a fresh harness and checks that default settings land in settings.cfg
 * under the save folder, that F7 is logged as the menu key and that Brain exists.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace TacticalSquads.Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartWritesDefaultSettingsIntoTheSaveFolder()
        {
            var h = new Harness();
            Assert.True(File.Exists(h.SettingsFile));
            string cfg = File.ReadAllText(h.SettingsFile);
            Assert.Contains("[0_General]", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("MenuKey = F7", cfg);
            Assert.True(h.Logged("loaded. Menu: F7"));
            Assert.NotNull(h.Brain);
        }
    }
}
