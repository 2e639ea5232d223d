/*
 * Checks the simpler text-display plug-in. It adds a counter to the loader's object, shows the lit
 * buoys, then a completion message, and hides it when there are no buoys. Alt with plus or minus
 * resizes the text, and the size never goes below ten.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BigWalk.Tests
{
    public class TextDisplayTests
    {
        [Fact]
        public void LoadAddsTheCounterToTheLoadersObject()
        {
            var game = World.Start("BigWalkTextDisplay");
            var counter = Assert.Single(Object.FindObjectsOfType<BigWalkTextDisplay.TextBehaviour>());
            Assert.Equal("BepInEx_Manager", counter.gameObject.name);
            Assert.Contains("Text Display Mod has loaded!", World.Log);
            game.Wait(1.1f);
            Assert.Equal("Lit Buoys: 1 / 4", World.Label.Text);
        }

        [Fact]
        public void CounterShowsLitBuoysThenCompletionAndNothingWithoutBuoys()
        {
            var game = World.Start("BigWalkTextDisplay");
            game.Wait(0.5f);
            Assert.Null(World.Label); // the first count comes after a second
            game.Wait(0.6f);
            Assert.Equal("Lit Buoys: 1 / 4", World.Label.Text);
            Assert.Equal("FF8000", World.Hex(World.Label.Color));
            Assert.True(World.Label.Rect.x > Screen.width / 2 && World.Label.Rect.y == 20f);
            // Behind the text, one backdrop with no text is drawn in black at 60% opacity.
            Assert.Equal(new Color(0f, 0f, 0f, 0.6f), Engine.Drawn.Single(d => d.Text == null).Color);

            game.SetLit(2, true);
            game.SetLit(3, true);
            game.Wait(1f);
            Assert.Equal("Lit Buoys: 3 / 4", World.Label.Text);
            game.SetLit(4, true);
            game.Wait(1f);
            // With all four buoys lit, the count is replaced by the completion message.
            Assert.Equal("You Have Completed Lantern%!!!", World.Label.Text);

            SceneManager.UnloadWorld();
            game.Wait(1f);
            Assert.Null(World.Label);
        }

        [Fact]
        public void AltWithPlusOrMinusResizesTheTextNeverBelowTen()
        {
            var game = World.Start("BigWalkTextDisplay");
            game.Wait(1.1f);
            game.Run("press LeftAlt Equals");
            game.Run("press RightAlt KeypadPlus");
            // Two Alt steps of 2 take the size from 36 to 40. Equals without Alt does nothing.
            Assert.Equal(40, World.Label.FontSize);
            game.Run("press Equals");
            Assert.Equal(40, World.Label.FontSize);
            for (int i = 0; i < 16; i++) game.Run(i % 2 == 0 ? "press LeftAlt Minus" : "press LeftAlt KeypadMinus");
            // Sixteen steps down from 40 would give 8. Minus and keypad minus both count, and the
            // size stops at 10.
            Assert.Equal(10, World.Label.FontSize);
        }
    }
}
