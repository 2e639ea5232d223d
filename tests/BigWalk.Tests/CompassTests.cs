/*
 * Checks the purple compass copy the host spawns in the map room. It tests the copy's network
 * identity and looks, where its needle points among the unlit buoys, how it is anchored until a
 * player comes near, and how a carried compass comes back after a reload or on Shift+R. The
 * carried state lives in a save flag, and the tests read and set it directly to drive these paths.
 */
using System;
using System.Linq;
using BigWalkLanternPercent;
using Host;
using Mirror;
using UnityEngine;
using Xunit;

namespace BigWalk.Tests
{
    public class CompassTests
    {
        /// <summary>
        /// Save key for the carried flag. -1 as a default shows the flag was never written.
        /// </summary>
        private const string CarriedFlag = "lantern_percent_compass_laf";

        private static void AssertAt(Vector3 expected, Component c) => Assert.True(Vector3.Distance(expected, c.transform.position) < 0.01f, $"{c.name} is at {c.transform.position}");

        /// <summary>
        /// Bearing from the compass to a buoy, numbered from 1, in world space.
        /// </summary>
        private static float BearingTo(Game game, int buoy) => Game.Bearing(game.Buoys[buoy - 1].transform.position - game.PurpleCompass.transform.position);

        [Fact]
        public void HostSpawnsANeutralPurpleCopyWhoseNeedleFollowsTheTarget()
        {
            var game = World.Start("BigWalkLanternPercent");
            // At 0.4 seconds the copy does not exist yet; by 0.6 seconds it does.
            game.Wait(0.4f);
            Assert.Null(game.PurpleCompass);
            game.Wait(0.2f);
            Prop compass = game.PurpleCompass;
            AssertAt(Game.MapRoomSpot, compass);
            // The copy has no SaveIdentity, while the map's own compass keeps exactly one, so only
            // the original is saved.
            Assert.Empty(compass.GetComponentsInChildren<SaveIdentity>(true));
            Assert.Single(game.MapCompass.GetComponentsInChildren<SaveIdentity>(true));
            // The copy's lid, switch and first peck state carry their own tickets. The second peck
            // state has ticket 0.
            Assert.Equal(new ushort[] { 0xE500, 0xE501, 0xE502, 0 }, new[] {
                World.Part(compass, "lid").GetComponent<PropHome>().ticket, World.Part(compass, "lid").GetComponent<PeckSwitch>().ticket,
                compass.GetComponentsInChildren<TrackedPeckState>(true)[0].ticket, compass.GetComponentsInChildren<TrackedPeckState>(true)[1].ticket });
            Assert.Equal(21, World.Part(game.MapCompass.transform, "lid").GetComponent<PropHome>().ticket);
            Assert.Null(compass.useHeldSwitch);
            // The copy has no use-while-held switch, and its pickup switch sits inside its own
            // hierarchy.
            Assert.True(compass.onPickUpSwitch.transform.IsChildOf(compass.transform));
            Assert.NotNull(game.MapCompass.GetComponent<Prop>().useHeldSwitch);
            NetworkIdentity identity = compass.GetComponent<NetworkIdentity>();
            // A sceneId of 0 shows the copy was spawned at runtime rather than placed in the
            // scene, and the server lists it as spawned.
            Assert.Equal(0UL, identity.sceneId);
            Assert.Same(identity, NetworkServer.spawned[identity.netId]);
            Assert.InRange(TextBehaviour.SessionSeed, 1, 255);
            // The asset id is the base plus a session seed from 1 to 255, so it falls inside the
            // 256 ids a client registers.
            Assert.Equal(Game.CompassAssetIdBase + (uint)TextBehaviour.SessionSeed, identity.assetId);
            Assert.Equal(new Color(0.85f, 0.55f, 1f), World.Block(World.Part(compass, "compass_base"), "_Color"));
            // The stock needle is hidden, and a custom needle is drawn in its place.
            Assert.False(World.Part(compass, "compass_needle").GetComponent<MeshRenderer>().enabled);
            Assert.True(World.Part(compass, "CustomBuoyNeedle").GetComponent<MeshRenderer>().enabled);

            game.SetLit(1, false);
            game.Wait(6f);
            // The target is the unlit buoy with the lowest seeded score of its stable key.
            string[] keys = { "buoy-pedestal-1", "buoy-peck-2", "/BuoyProp[6]", "/BuoyProp[7]" };
            // The 1-based target is found by ordering the four keys by their seeded hash and
            // taking the lowest.
            int target = 1 + Array.IndexOf(keys, keys.OrderBy(k => TextBehaviour.DeterministicHash(k, TextBehaviour.SessionSeed * 104729 + 31)).First());
            Assert.Equal(BearingTo(game, target), game.NeedleBearing(), 0.5f);

            game.SetLit(target, true);
            game.Wait(0.6f);
            // Once the target is lit, the needle points at one of the buoys that are still unlit.
            Assert.Contains(Enumerable.Range(1, 4).Where(n => !game.IsLit(n)), n => Math.Abs(BearingTo(game, n) - game.NeedleBearing()) < 0.5f);

            float bearing = game.NeedleBearing();
            game.Run("goto -121 48.8 -500");
            game.Wait(0.1f);
            compass.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            game.Wait(0.1f);
            // Turning the compass by 90 degrees leaves the bearing unchanged, so the needle keeps
            // its world-space direction.
            Assert.Equal(bearing, game.NeedleBearing(), 0.5f);
        }

        [Fact]
        public void CompassIsAnchoredUntilAPlayerComesNearAndACarriedOneReturnsInLostAndFound()
        {
            var game = World.Start("BigWalkLanternPercent");
            game.Wait(0.6f);
            Prop compass = game.PurpleCompass;
            // Before any player has come near, a moved compass is back at MapRoomSpot within one
            // frame.
            compass.transform.position = new Vector3(0f, 0f, 0f);
            game.Wait(1f / 60f);
            AssertAt(Game.MapRoomSpot, compass);

            game.Run("goto -121 48.8 -500");
            game.Wait(0.1f);
            compass.transform.position = Game.MapRoomSpot + new Vector3(3f, 0f, 0f);
            game.Run("goto -80 48 -450");
            game.Wait(0.1f);
            // Once a player has come near, the compass stays where it was put, even after the
            // player moves on. The carried flag is still unwritten.
            AssertAt(Game.MapRoomSpot + new Vector3(3f, 0f, 0f), compass);
            Assert.Equal(-1, SaveManager.GetIntValue(CarriedFlag, -1, false));

            game.Carry();
            game.Wait(0.5f);
            // Carrying the compass sets the flag to 1 within half a second.
            Assert.Equal(1, SaveManager.GetIntValue(CarriedFlag, 0, false));
            game.Reload();
            game.Wait(0.6f);
            // After a reload the carried compass appears at (-60, 40, -400). The flag is cleared
            // to 0, and the compass can be moved freely there.
            AssertAt(new Vector3(-60f, 40f, -400f), game.PurpleCompass);
            Assert.Equal(0, SaveManager.GetIntValue(CarriedFlag, 0, false));
            game.PurpleCompass.transform.position = Vector3.zero;
            game.Wait(0.1f);
            AssertAt(Vector3.zero, game.PurpleCompass);

            game.Reload();
            game.Wait(0.6f);
            // With the flag cleared, the next reload puts the compass back at MapRoomSpot.
            AssertAt(Game.MapRoomSpot, game.PurpleCompass);

            // A carried compass still goes to the lost and found when the map's compass loads late.
            game = World.Start("BigWalkLanternPercent");
            SaveManager.SetIntValue(CarriedFlag, 1);
            // While no object is named CompassProp, no copy is made, even with the flag set.
            game.MapCompass.name = "MapCompassNotYetLoaded";
            game.Wait(0.6f);
            Assert.Null(game.PurpleCompass);
            game.MapCompass.name = "CompassProp";
            game.Wait(1f / 60f);
            // One frame after the map compass appears, the copy is made at the lost-and-found
            // spot.
            AssertAt(new Vector3(-60f, 40f, -400f), game.PurpleCompass);
        }

        [Fact]
        public void ShiftRTakesTheCompassFromTheHandsBackToTheMapRoomAnchored()
        {
            var game = World.Start("BigWalkLanternPercent");
            game.Wait(0.6f);
            game.Carry();
            game.Run("goto 100 10 100");
            game.Wait(0.6f);
            Assert.Equal(1, SaveManager.GetIntValue(CarriedFlag, 0, false));

            // Shift+R works far from the map room. It empties the hands and the networked held
            // state, detaches the compass, puts it at MapRoomSpot and clears the flag.
            game.Run("press LeftShift R");
            Prop compass = game.PurpleCompass;
            Assert.Null(game.Player.hands.heldProp);
            Assert.Null(game.Player.playerNetworking.playerHeldInformation.identity);
            Assert.Equal(PlayerHeldInformation.HeldType.NOTHING, game.Player.playerNetworking.playerHeldInformation.heldType);
            Assert.Null(compass.transform.parent);
            AssertAt(Game.MapRoomSpot, compass);
            Assert.Equal(0, SaveManager.GetIntValue(CarriedFlag, 1, false));
            compass.transform.position = Vector3.zero;
            game.Wait(1f / 60f);
            // After Shift+R the compass is anchored again: a moved compass snaps back within one
            // frame.
            AssertAt(Game.MapRoomSpot, compass);
        }
    }
}
