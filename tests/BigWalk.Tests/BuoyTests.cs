/*
 * Checks the buoy lights the plug-in adds: colours seeded per session, the win celebration and its
 * end, lit states kept across a reload, and a networked client rebuilding the same compass and
 * colours from the host's spawn. Each test begins with World.Start, which wipes the engine's
 * static state, then moves time forward with game.Wait. The tests read results through the HUD
 * label, material property blocks, save values and the compass needle.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BigWalkLanternPercent;
using Host;
using Mirror;
using UnityEngine;
using Xunit;

namespace BigWalk.Tests
{
    public class BuoyTests
    {
        /// <summary>
        /// Reads every buoy's colour by its 1-based number, from 1 to Buoys.Length, so two games
        /// can be compared in buoy order.
        /// </summary>
        private static string[] LightColours(Game game) =>
            Enumerable.Range(1, game.Buoys.Length).Select(game.BuoyColour).ToArray();

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so a scaled colour can be compared
        /// with the opaque renderer colours.
        /// </summary>
        private static Color Opaque(Color c) => new Color(c.r, c.g, c.b);

        [Fact]
        public void EachBuoyGetsItsOwnSeededColourBrighterWhenLit()
        {
            // Fixing randomSeed to 5 makes the session seed repeat, so the restart at the end of
            // this test must give the same colours.
            var game = World.Start("BigWalkLanternPercent", randomSeed: 5);
            // 0.6 seconds is long enough for the buoys to be coloured, judging by the other tests,
            // where the compass is still missing at 0.4 seconds.
            game.Wait(0.6f);
            int seed = TextBehaviour.SessionSeed;
            string[] colours = LightColours(game);
            // Four buoys and four distinct colours mean no two buoys share a light colour.
            Assert.Equal(4, colours.Distinct().Count());

            Transform body = World.Part(game.Buoys[1].transform, "buoy");
            Color vibrant = body.parent.GetComponentInChildren<Light>(true).color;
            // The light colour is at full brightness: its strongest channel is exactly 1.
            Assert.Equal(1f, Math.Max(vibrant.r, Math.Max(vibrant.g, vibrant.b)), 3);
            // An unlit body uses the light colour times 1.15. For example, a channel of 0.8
            // becomes 0.92.
            Assert.Equal(Opaque(vibrant * 1.15f), World.Block(body, "_Color"));
            Assert.Equal(vibrant, World.Block(World.Part(body.parent, "LobbyFlareMesh"), "_Color"));
            game.SetLit(2, true);
            game.Wait(0.5f);
            // A lit body uses the light colour times 1.35, so the same 0.8 channel becomes 1.08.
            Color lit = Opaque(vibrant * 1.35f);
            Assert.Equal(lit, World.Block(body, "_Color"));
            Assert.Equal(lit, World.Block(body, "_EmissionColor")); // through its PropertyBlockHelper

            game = World.Start("BigWalkLanternPercent", randomSeed: 5);
            game.Wait(0.6f);
            // The same random seed gives the same colours, buoy by buoy.
            Assert.Equal(colours, LightColours(game));
            game = World.Start("BigWalkLanternPercent", randomSeed: 6);
            game.Wait(0.6f);
            Assert.NotEqual(seed, TextBehaviour.SessionSeed);
            // A different seed changes the session seed and also leaves no colour in common with
            // the first run.
            Assert.Empty(LightColours(game).Intersect(colours));
        }

        [Fact]
        public void AllLitCelebratesForTwentySecondsAndAnUnlitBuoyBringsTheCounterBack()
        {
            // Buoy 1 starts lit, as the 1 / 4 counter in the other tests shows, so lighting buoys
            // 2 to 4 completes the set.
            var game = World.Start("BigWalkLanternPercent");
            game.Wait(0.6f);
            for (int n = 2; n <= 4; n++) game.SetLit(n, true);
            game.Wait(0.5f);
            const string message = "Congratulations on Completing Lantern Percent!!!";
            Assert.Equal(message, Regex.Replace(World.Label.Text, "<[^>]*>", ""));
            // Every non-space character of the message carries its own six-digit colour tag.
            Assert.Equal(message.Count(c => c != ' '), Regex.Matches(World.Label.Text, @"<color=#[0-9A-F]{6}>\S</color>").Count);
            float before = game.NeedleBearing();
            game.Wait(1f / 60f);
            // At 720 degrees a second, one frame of 1/60 second turns the needle 12 degrees.
            // Adding 360 before the modulo keeps the difference positive when the needle wraps
            // past 360.
            Assert.Equal(12f, (game.NeedleBearing() - before + 360f) % 360f, 2); // 720 degrees a second

            // At about 20.5 seconds after the win, sparks are still drawn.
            game.Wait(19f);
            Assert.True(World.Sparks > 0);
            // By about 24.5 seconds the fireworks are gone.
            game.Wait(4f);
            Assert.Equal(0, World.Sparks);

            game.Wait(1f);
            game.SetLit(1, false);
            game.SetLit(1, true); // lit again at once: the win stands, no new fireworks
            game.Wait(1f);
            Assert.Equal(0, World.Sparks);
            game.SetLit(1, false);
            game.Wait(0.5f);
            // Only unlitting a buoy, without lighting it again, ends the win. The counter then
            // returns and no sparks come back.
            Assert.Equal("Lit Buoys: 3 / 4", World.Label.Text);
            Assert.Equal(0, World.Sparks);
        }

        [Fact]
        public void LooseBuoysLitBeforeAReloadAreLitAgainAfterIt()
        {
            var game = World.Start("BigWalkLanternPercent");
            game.SetLit(2, true);
            game.SetLit(3, true);
            // 2.6 seconds gives the plug-in time to write the lit states to the save.
            game.Wait(2.6f);
            // Buoy 3 has the key /BuoyProp[6] and buoy 4 has /BuoyProp[7]. A lit buoy stores 1 and
            // an unlit one stores 0.
            Assert.Equal(1, SaveManager.GetIntValue("lp_buoy_lit_/BuoyProp[6]", 0, false));
            Assert.Equal(0, SaveManager.GetIntValue("lp_buoy_lit_/BuoyProp[7]", 0, false));
            // Buoy 2 is lit but keyed as buoy-peck-2, and no key of that kind is saved.
            Assert.DoesNotContain(SaveManager.values.Keys, k => k.StartsWith("lp_buoy_lit_buoy-"));

            game.Reload();
            // Right after the reload, and still at 1.4 seconds, buoy 3 is dark. It is lit again by
            // 2.0 seconds.
            Assert.False(game.IsLit(3));
            game.Wait(1.4f);
            Assert.False(game.IsLit(3));
            game.Wait(0.6f);
            Assert.True(game.IsLit(3));
            Transform kernal = game.Buoys[2].transform.Find("Kernal");
            // The lit state is restored on the Kernal child's TrackedPeckState (state 1), and its
            // flare mesh is shown as well.
            Assert.Equal(1, kernal.GetComponent<TrackedPeckState>().currentPeckContext.state);
            Assert.True(kernal.Find("LobbyFlareMesh").gameObject.activeSelf);
            Assert.False(game.IsLit(4));
            game.Wait(0.5f);
            Assert.Equal("Lit Buoys: 3 / 4", World.Label.Text);
        }

        [Fact]
        public void ClientBuildsItsOwnCompassFromTheSpawnAndMatchesTheHost()
        {
            var host = World.Start("BigWalkLanternPercent", randomSeed: 9);
            // Seven seconds lets the host's needle settle, so the client's needle can be compared
            // with it.
            host.Wait(7f);
            int seed = TextBehaviour.SessionSeed;
            string[] colours = LightColours(host);
            float needle = host.NeedleBearing();

            var client = World.Start("BigWalkLanternPercent", clientSeed: seed);
            // The client registers one spawn handler for each of the 256 asset ids from
            // CompassAssetIdBase upward. Whichever id the host spawns under then carries its
            // session seed.
            Assert.Equal(256, NetworkClient.spawnHandlers.Keys.Count(id => id >= Game.CompassAssetIdBase && id <= Game.CompassAssetIdBase + 255));
            client.Wait(1f);
            // The client never builds a compass by itself; it waits for the host's spawn.
            Assert.Null(client.PurpleCompass);
            client.Run("spawn");
            // After the spawn, the client's session seed equals the host's. The client derived it
            // from the asset id.
            Assert.Equal(seed, TextBehaviour.SessionSeed);
            Assert.True(Vector3.Distance(Game.MapRoomSpot, client.PurpleCompass.transform.position) < 0.01f);
            Assert.Empty(client.PurpleCompass.GetComponentsInChildren<SaveIdentity>(true));
            client.Wait(7f);
            Assert.Equal(colours, LightColours(client));
            Assert.Equal(needle, client.NeedleBearing(), 0.5f);

            client.Run("goto 0 0 0");
            client.PurpleCompass.transform.position = Vector3.zero;
            // On a client, Shift+R leaves the compass in the hands and writes no plug-in save
            // keys.
            client.Carry();
            client.Run("press LeftShift R");
            client.Wait(1f);
            Assert.NotNull(client.Player.hands.heldProp);
            Assert.DoesNotContain(SaveManager.values.Keys, k => k.StartsWith("lantern_percent") || k.StartsWith("lp_"));

            client.Run("unspawn");
            Assert.Null(client.PurpleCompass);
            // Once the world is not ready and the client is inactive, the session seed falls back
            // to 0 within one frame.
            WorldManager.isReadyForEffects = NetworkClient.active = false;
            client.Wait(1f / 60f);
            Assert.Equal(0, TextBehaviour.SessionSeed);
        }
    }
}
