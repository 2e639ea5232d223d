/*
 * Checks the lit-buoy counter drawn by the plug-in's HUD. It tests the settings file it writes on
 * load, when the counter is drawn, and the hotkeys that change font size, colour and percentage.
 * The tests edit that file between restarts to show that the HUD reads its settings from it.
 */
using System.IO;
using BigWalkLanternPercent;
using UnityEngine;
using Xunit;

namespace BigWalk.Tests
{
    public class HudTests
    {
        private const string SettingsFile = "com.jaltafen.bigwalk.BigWalkLanternPercent.cfg";

        [Fact]
        public void LoadSavesTheHudSettingsWithDefaultsAndTheHudStartsFromTheFile()
        {
            string config = World.NewConfigFolder();
            var game = World.Start("BigWalkLanternPercent", config: config);
            var hud = Assert.Single(Object.FindObjectsOfType<TextBehaviour>());
            // The HUD component is added to the loader's object, and only one instance exists.
            Assert.Equal("BepInEx_Manager", hud.gameObject.name);
            string file = File.ReadAllText(Path.Combine(config, SettingsFile));
            Assert.Contains("[HUD]", file);
            Assert.Contains("FontSize = 36", file);
            Assert.Contains("ColorIndex = 1", file);
            Assert.Contains("ShowPercentage = false", file);
            game.Wait(0.6f);
            Assert.Equal(36, World.Label.FontSize);

            // A font size of 4 is raised to the minimum of 10 on load. A colour index of 12 gives
            // FF8000.
            File.WriteAllText(Path.Combine(config, SettingsFile), file.Replace("FontSize = 36", "FontSize = 4").Replace("ColorIndex = 1", "ColorIndex = 12"));
            game = World.Start("BigWalkLanternPercent", config: config);
            game.Wait(0.6f);
            Assert.Equal(10, World.Label.FontSize);
            Assert.Equal("FF8000", World.Hex(World.Label.Color));
        }

        [Fact]
        public void CounterCountsEveryHalfSecondOnlyWhileTheWorldIsReady()
        {
            var game = World.Start("BigWalkLanternPercent");
            game.Wait(0.3f);
            // At 0.3 seconds nothing is drawn yet; by 0.6 seconds the counter shows the one lit
            // buoy.
            Assert.Null(World.Label);
            game.Wait(0.3f);
            Assert.Equal("Lit Buoys: 1 / 4", World.Label.Text);
            // The counter sits in the right half of the screen, 20 pixels from the top.
            Assert.True(World.Label.Rect.x > Screen.width / 2 && World.Label.Rect.y == 20f);

            WorldManager.isReadyForEffects = false;
            game.SetLit(2, true);
            game.Wait(1f);
            // While the world is not ready for effects, the counter is hidden, even though buoy 2
            // has changed.
            Assert.Null(World.Label);
            WorldManager.isReadyForEffects = true;
            game.Wait(0.6f);
            Assert.Equal("Lit Buoys: 2 / 4", World.Label.Text);

            foreach (GameObject buoy in game.Buoys) Object.Destroy(buoy);
            game.Wait(0.6f);
            // With every buoy destroyed, the counter is no longer drawn.
            Assert.Null(World.Label);
        }

        [Fact]
        public void HotkeysChangeSizeColourAndPercentageAndSurviveARestart()
        {
            string config = World.NewConfigFolder();
            var game = World.Start("BigWalkLanternPercent", config: config);
            game.Wait(0.6f);
            game.Run("press LeftAlt Equals");
            // Each Alt step changes the size by 2: the default 36 becomes 38.
            Assert.Equal(38, World.Label.FontSize);
            for (int i = 0; i < 15; i++) game.Run("press LeftAlt KeypadMinus");
            // Fifteen steps down from 38 would give 8, so the size stops at 10.
            Assert.Equal(10, World.Label.FontSize);
            game.Run("press RightAlt KeypadPlus");

            game.Run("press LeftControl Minus");
            // One step down from the default colour wraps to #8, Red. Stepping up from there gives
            // FF8000 and then #2, Yellow.
            Assert.Equal("FF3333", World.Hex(World.Label.Color));
            Assert.Contains("Counter color set to #8 (Red)", World.Log);
            game.Run("press LeftControl Equals");
            Assert.Equal("FF8000", World.Hex(World.Label.Color));
            game.Run("press RightControl KeypadPlus");
            Assert.Contains("Counter color set to #2 (Yellow)", World.Log);

            game.Run("press LeftShift Alpha5");
            // Shift+5 adds the percentage (1 of 4 is 25%) and saves it to the file at once.
            Assert.Equal("Lit Buoys: 1 / 4 (25%)", World.Label.Text);
            Assert.Contains("ShowPercentage = true", File.ReadAllText(Path.Combine(config, SettingsFile)));

            World.Start("BigWalkLanternPercent", config: config).Wait(0.6f);
            // After a restart, size 12, Yellow and the percentage all come back from the file.
            Assert.Equal(12, World.Label.FontSize);
            Assert.Equal("FFEB00", World.Hex(World.Label.Color));
            Assert.Equal("Lit Buoys: 1 / 4 (25%)", World.Label.Text);
        }
    }
}
