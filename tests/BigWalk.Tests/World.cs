/*
 * Test helpers that start the example host from a clean state and read back what it drew, logged
 * or stored. Start must run before any other helper, because it resets the engine's static state
 * and replaces the log writer. The other members read state that the current game left behind.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using Mirror;
using UnityEngine;
using Xunit;

// The plug-ins and the engine keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigWalk.Tests
{
    /// <summary>Starts the example host afresh, as a new game process would, and reads what it drew.</summary>
    internal static class World
    {
        /// <summary>
        /// Replaced on every Start, so Log holds only the current game's output.
        /// </summary>
        private static StringWriter log;

        /// <summary>
        /// A new folder under the temp path for each call, so separate runs never share a settings
        /// file.
        /// </summary>
        public static string NewConfigFolder() => Path.Combine(Path.GetTempPath(), "bigwalk-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Passing clientSeed starts the game as a client. randomSeed fixes Unity's random state.
        /// config reuses a settings folder across restarts.
        /// </summary>
        public static Game Start(string plugin, int? clientSeed = null, int randomSeed = 1, string config = null)
        {
            // Destroying every root, including inactive ones, also removes their children, so
            // nothing from the last game survives.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            // Network, save and player state are static and would leak between tests unless
            // cleared here.
            WorldManager.isReadyForEffects = NetworkServer.active = NetworkClient.active = false;
            NetworkServer.spawned.Clear();
            NetworkClient.spawnHandlers.Clear();
            NetworkClient.unspawnHandlers.Clear();
            SaveManager.values.Clear();
            PlayerCharacter.allPlayerCharacters.Clear();
            Paths.ConfigPath = config ?? NewConfigFolder();
            UnityEngine.Random.InitState(randomSeed);
            Console.SetOut(log = new StringWriter());
            return new Game(plugin, clientSeed);
        }

        public static string Log => log.ToString();
        /// <summary>
        /// Null while the host draws no label.
        /// </summary>
        public static GuiDraw Label => Game.HudLabel;
        public static int Sparks => Game.OtherTextures;
        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Takes the first transform with the name, searching the root itself and its inactive
        /// children. First throws if none matches.
        /// </summary>
        public static Transform Part(Component root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Reads a colour from the renderer's property block, not from its shared material.
        /// </summary>
        public static Color Block(Component c, string property)
        {
            var block = new MaterialPropertyBlock();
            c.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor(property);
        }
    }
}
