// The example host's two parts: BepInEx's IL2CPP loader (it finds the plug-in class in the named
// assembly, creates it and calls Load) and the game (a small world built in code, the session, the
// player and the keys), driven by one command a line. It stands in for the game itself.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// Loads the plug-in before the first frame and builds the world after one menu frame;
    /// EnterWorld replaces Buoys, Player and MapCompass, so references taken before a Reload point
    /// at destroyed objects.
    /// </summary>
    public class Game
    {
        public static readonly Vector3 MapRoomSpot = new Vector3(-121.6115f, 48.8635f, -505.5f);
        /// <summary>
        /// Spawn and Unspawn add the client seed to this to get the asset id they look up: seed 5
        /// gives 146815493, and a negative seed wraps in the uint cast, so -1 gives 146815487.
        /// </summary>
        public const uint CompassAssetIdBase = 146815488;
        /// <summary>
        /// Entry n - 1 is buoy n's place and, for buoys 1 and 2, their pedestal's place too.
        /// </summary>
        private static readonly Vector3[] BuoySpots =
        {
            new Vector3(-150f, 45f, -420f), new Vector3(-60f, 50f, -560f), new Vector3(-200f, 44f, -600f), new Vector3(-30f, 42f, -470f),
        };

        /// <summary>
        /// Null makes EnterWorld start the server and spawn the map compass; a value only sets
        /// NetworkClient.active, and Spawn and Unspawn need one.
        /// </summary>
        private readonly int? clientSeed;
        /// <summary>
        /// Spawn keeps the handler's result here so that Unspawn hands the same object back.
        /// </summary>
        private GameObject spawnedOnClient;

        /// <summary>Buoy N is Buoys[N - 1]; 1 and 2 stand on pedestals, 3 and 4 are loose.</summary>
        public GameObject[] Buoys { get; private set; }
        public PlayerCharacter Player { get; private set; }
        public GameObject MapCompass { get; private set; }

        public Game(string pluginAssembly, int? clientSeed = null)
        {
            this.clientSeed = clientSeed;
            // First throws when no type carries BepInPlugin, and only the first such type is
            // created; its BasePlugin constructor runs before Load.
            Type pluginType = Assembly.Load(pluginAssembly).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            ((BasePlugin)Activator.CreateInstance(pluginType)).Load();
            Engine.Step(); // the game's menu, before any world is loaded
            EnterWorld();
        }

        public void Run(string line)
        {
            // Several spaces count as one; blank lines and lines starting with # are neither
            // echoed nor run.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            // Invariant culture reads 1.5 the same in every locale; a missing argument throws
            // IndexOutOfRangeException, which Run does not catch.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "wait":
                    Wait(F(1));
                    Console.WriteLine(Report());
                    break;
                case "press":
                    // Names must match KeyCode members exactly or Enum.Parse throws; the keys are
                    // held for one frame and let go the next, so GetKeyDown is true only in the
                    // first, and press LeftControl R gives one frame with both down.
                    Engine.Step(w.Skip(1).Select(Enum.Parse<KeyCode>).ToArray());
                    Engine.Step(); // the keys are let go
                    break;
                // Unlike wait, press and reload, these commands run no frame, so the plug-in only
                // reacts at the next one.
                case "light": SetLit(int.Parse(w[1]), true); break;
                case "unlight": SetLit(int.Parse(w[1]), false); break;
                case "goto": Player.transform.position = new Vector3(F(1), F(2), F(3)); break;
                case "carry": Carry(); break;
                case "reload": Reload(); break;
                case "spawn": Spawn(); break;
                case "unspawn": Unspawn(); break;
                default: Console.WriteLine("unknown command; see README.md"); break;
            }
        }

        public void Wait(float seconds)
        {
            // The frame count is seconds times 60, rounded half to even: wait 0.5 runs 30 frames,
            // and zero, negative or waits of at most about 1/120 second run none.
            for (int i = 0; i < Math.Round(seconds * 60f); i++) Engine.Step();
        }

        /// <summary>Buoy N's light on or off, as a player's peck does; the game saves pedestal buoys itself.</summary>
        public void SetLit(int n, bool lit)
        {
            // n counts from 1, so 0 or a number past the last buoy throws; the Kernal children
            // looked up here are the ones BuildBuoy makes.
            Transform kernal = Buoys[n - 1].transform.Find("Kernal");
            TrackedPeckState peck = kernal.GetComponent<TrackedPeckState>();
            peck.SetState(lit ? 1 : 0);
            kernal.Find("bouyLight").gameObject.SetActive(lit);
            kernal.Find("LobbyFlareMesh").gameObject.SetActive(lit);
            // Only pedestal buoys have a save identity, so only buoys 1 and 2 write their state,
            // under buoy-peck-1 and buoy-peck-2.
            if (peck.saveIdentity != null) SaveManager.SetIntValue(peck.saveIdentity.saveGuid, lit ? 1 : 0);
        }

        /// <summary>
        /// EnterWorld names nothing PurpleBuoyCompass, so this is null until other code makes one;
        /// inactive objects are skipped and the first match wins.
        /// </summary>
        public Prop PurpleCompass => UnityEngine.Object.FindObjectsOfType<Prop>().FirstOrDefault(p => p.name == "PurpleBuoyCompass");

        public void Carry()
        {
            Prop compass = PurpleCompass;
            if (compass == null)
            {
                Console.WriteLine("there is no purple compass to carry");
                return;
            }
            Player.hands.heldProp = compass;
            Player.playerNetworking.NetworkplayerHeldInformation = new PlayerHeldInformation(compass);
            // With worldPositionStays false the compass drops its old place and sits at the hand's
            // origin.
            compass.transform.SetParent(Player.hands.transform, false);
            compass.transform.localPosition = Vector3.zero;
        }

        /// <summary>Leaves the world and the session, then loads the world again from the same save.</summary>
        public void Reload()
        {
            // One frame runs with the session and effect flags off before anything is destroyed,
            // while the world still exists.
            WorldManager.isReadyForEffects = NetworkServer.active = NetworkClient.active = false;
            Engine.Step();
            // Roots kept with DontDestroyOnLoad, such as BepInEx_Manager, survive; the two lists
            // are emptied here before EnterWorld adds to allPlayerCharacters again, and nothing
            // here resets SaveManager.
            SceneManager.UnloadWorld();
            PlayerCharacter.allPlayerCharacters.Clear();
            NetworkServer.spawned.Clear();
            EnterWorld();
        }

        /// <summary>The host's spawn message for its purple compass, handed to the handler the plug-in registered.</summary>
        public void Spawn()
        {
            // Without a seed only the hint prints; with one, the handler registered under the id
            // gets MapRoomSpot and the id, and an id with no handler is printed in hex.
            uint assetId = CompassAssetIdBase + (uint)clientSeed.GetValueOrDefault();
            if (!clientSeed.HasValue) Console.WriteLine("spawn and unspawn are a client's: start with --client SEED");
            else if (NetworkClient.spawnHandlers.TryGetValue(assetId, out SpawnDelegate handler)) spawnedOnClient = handler(MapRoomSpot, assetId);
            else Console.WriteLine($"no spawn handler for asset id 0x{assetId:X}");
        }

        public void Unspawn()
        {
            // The unspawn handler is found by the same id and called only if something was
            // spawned; the field is cleared either way, so a second unspawn does nothing.
            if (spawnedOnClient != null) NetworkClient.unspawnHandlers[CompassAssetIdBase + (uint)clientSeed.GetValueOrDefault()](spawnedOnClient);
            spawnedOnClient = null;
        }

        private void EnterWorld()
        {
            // The stand is a root at MapRoomSpot; the compass is another root 1.5 along x and 1
            // along z from it, at (-120.1115, 48.8635, -504.5).
            GameObject stand = new GameObject("MapRoomStand");
            stand.transform.position = MapRoomSpot;
            PropHome standHome = stand.AddComponent<PropHome>();
            PeckSwitch doorSwitch = stand.AddComponent<PeckSwitch>();
            doorSwitch.ticket = 7;

            MapCompass = Part("CompassProp", null, MapRoomSpot + new Vector3(1.5f, 0f, 1f));
            Prop compassProp = MapCompass.AddComponent<Prop>();
            MapCompass.AddComponent<NetworkIdentity>().sceneId = 0x5EC0A55UL;
            MapCompass.AddComponent<Rigidbody>();
            compassProp.startHome = compassProp.currentHome = standHome;
            compassProp.saveablePropName = SaveablePropName.Compass;
            compassProp.pinned = true;
            Transform kernal = Part("Kernal", MapCompass.transform, Vector3.zero).transform;
            Part("compass_base", kernal, Vector3.zero, typeof(MeshRenderer)).transform.localRotation = Quaternion.Euler(270f, 0f, 0f);
            GameObject needle = Part("compass_needle", kernal, new Vector3(0f, 0.05f, 0f), typeof(MeshFilter), typeof(MeshRenderer));
            needle.transform.localRotation = Quaternion.Euler(270f, 0f, 0f);
            needle.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "needle" };
            needle.GetComponent<MeshRenderer>().sharedMaterials = new Il2CppReferenceArray<Material>(new[] { new Material { name = "brass" } });
            // The lid has no children, so GetComponentsInChildren gives its two TrackedPeckState
            // components in the order they were added; both share the compass-lid save identity,
            // but only the first has a ticket and is the lid switch's state.
            GameObject lid = Part("lid", kernal, Vector3.zero, typeof(PropHome), typeof(PeckSwitch), typeof(TrackedPeckState), typeof(TrackedPeckState), typeof(SaveIdentity));
            lid.GetComponent<PropHome>().ticket = 21;
            TrackedPeckState[] lidStates = lid.GetComponentsInChildren<TrackedPeckState>(true);
            lidStates[0].ticket = 23;
            lidStates[0].saveIdentity = lidStates[1].saveIdentity = lid.GetComponent<SaveIdentity>();
            lid.GetComponent<SaveIdentity>().saveGuid = "compass-lid";
            PeckSwitch lidSwitch = lid.GetComponent<PeckSwitch>();
            lidSwitch.ticket = 22;
            lidSwitch.trackedStateSystem = lidStates[0];
            compassProp.onPickUpSwitch = lidSwitch;
            compassProp.useHeldSwitch = doorSwitch;

            // The array must exist first: BuildBuoy stores its root in it and then calls SetLit,
            // which reads Buoys[n - 1].
            Buoys = new GameObject[4];
            for (int n = 1; n <= 4; n++) Buoys[n - 1] = BuildBuoy(n);

            Part("LostAndFound", null, new Vector3(-60f, 40f, -400f), typeof(InventorySpawn));

            GameObject player = Part("PlayerCharacter", null, new Vector3(-80f, 48f, -450f), typeof(PlayerCharacter), typeof(PlayerNetworking));
            Player = player.GetComponent<PlayerCharacter>();
            Player.playerNetworking = player.GetComponent<PlayerNetworking>();
            Player.hands = Part("grasperHand", player.transform, new Vector3(0.4f, 1.2f, 0.5f), typeof(PlayerHands)).GetComponent<PlayerHands>();
            Part("Main Camera", player.transform, Vector3.zero, typeof(Camera));
            PlayerCharacter.allPlayerCharacters.Add(Player);

            // The flags are set last, once the world is complete; only the server side spawns the
            // map compass.
            WorldManager.isReadyForEffects = true;
            if (clientSeed.HasValue) NetworkClient.active = true;
            else
            {
                NetworkServer.active = true;
                NetworkServer.Spawn(MapCompass, 0, null); // scene objects are spawned as the session starts
            }
        }

        private GameObject BuildBuoy(int n)
        {
            // Buoys 1 and 2 get a pedestal and a save identity; the pedestal is a separate root at
            // the same spot, not the buoy's parent. Buoys 3 and 4 get neither.
            bool pedestal = n <= 2;
            PropHome home = pedestal ? Part("BuoyPedestal", null, BuoySpots[n - 1], typeof(PropHome)).GetComponent<PropHome>() : null;
            GameObject root = Part("BuoyProp", null, BuoySpots[n - 1], typeof(Prop));
            Prop prop = root.GetComponent<Prop>();
            prop.startHome = prop.currentHome = home;
            if (n == 1) prop.savablePropGuid = "buoy-pedestal-1";
            GameObject kernal = Part("Kernal", root.transform, Vector3.zero, typeof(PropKernal), typeof(TrackedPeckState), typeof(PeckSwitch));
            TrackedPeckState peck = kernal.GetComponent<TrackedPeckState>();
            kernal.GetComponent<PeckSwitch>().trackedStateSystem = peck;
            if (pedestal)
            {
                peck.saveIdentity = kernal.AddComponent<SaveIdentity>();
                peck.saveIdentity.saveGuid = "buoy-peck-" + n;
            }
            GameObject body = Part("buoy", kernal.transform, Vector3.zero, typeof(MeshRenderer), typeof(PropertyBlockHelper));
            body.GetComponent<PropertyBlockHelper>().colorSettings = new Il2CppReferenceArray<PropertyBlockHelper.ColorSetting>(
                new[] { new PropertyBlockHelper.ColorSetting { property = "_EmissionColor", color = Color.white } });
            Part("bouyLight", kernal.transform, new Vector3(0f, 2f, 0f), typeof(Light));
            Part("LobbyFlareMesh", kernal.transform, new Vector3(0f, 2f, 0f), typeof(MeshRenderer));
            Buoys[n - 1] = root;
            // Loose buoys always start unlit, and && skips the SaveManager read that would use
            // their null save identity; a pedestal buoy takes its saved value, with 1 passed for
            // buoy 1 and 0 for buoy 2, and SetLit writes the result back under the same key.
            SetLit(n, pedestal && SaveManager.GetIntValue(peck.saveIdentity.saveGuid, n == 1 ? 1 : 0, false) == 1);
            return root;
        }

        /// <summary>
        /// Components are added through GameObject.AddComponent&lt;T&gt; by reflection, so the same
        /// checks apply and their exceptions arrive wrapped in TargetInvocationException; with a
        /// null parent the object stays a root and localPosition is its world place.
        /// </summary>
        private static GameObject Part(string name, Transform parent, Vector3 localPosition, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            foreach (Type t in components) typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(t).Invoke(go, null);
            return go;
        }

        /// <summary>What the frame drew and, where the purple compass exists, where its needle points.</summary>
        public string Report()
        {
            GuiDraw label = HudLabel;
            string hud = label == null ? "HUD draws nothing" : $"HUD \"{label.Text}\" size {label.FontSize} colour #{ColorUtility.ToHtmlStringRGB(label.Color)}";
            string text = $"[{Time.unscaledTime:F2}s] {hud}; other textures {OtherTextures}\n  buoys:";
            for (int n = 1; n <= Buoys.Length; n++) text += $" {n} {(IsLit(n) ? "lit" : "unlit")} #{BuoyColour(n)}";
            Prop compass = PurpleCompass;
            if (compass != null)
            {
                Vector3 at = compass.transform.position;
                text += $"\n  compass at {at}, needle bearing {NeedleBearing():F1}; unlit buoys from it:";
                for (int n = 1; n <= Buoys.Length; n++)
                    if (!IsLit(n)) text += $" {n} at {Bearing(Buoys[n - 1].transform.position - at):F1}";
            }
            return text + "\n  save: " + string.Join(" ", SaveManager.values.Select(kv => $"{kv.Key}={kv.Value}"));
        }

        /// <summary>The label the HUD drew this frame, and how many other textures (the fireworks' sparks) beside its box.</summary>
        public static GuiDraw HudLabel => Engine.Drawn.LastOrDefault(d => d.Text != null);
        /// <summary>
        /// Texture draws less one for the box beside the label: four textures and a label give 3.
        /// </summary>
        public static int OtherTextures => Engine.Drawn.Count(d => d.Text == null) - (HudLabel == null ? 0 : 1);

        /// <summary>
        /// Inactive children are searched too, so an unlit buoy still gives its light's colour.
        /// </summary>
        public string BuoyColour(int n) => ColorUtility.ToHtmlStringRGB(Buoys[n - 1].transform.GetComponentInChildren<Light>(true).color);

        public bool IsLit(int n) => Buoys[n - 1].transform.Find("Kernal").Find("bouyLight").gameObject.activeInHierarchy;

        /// <summary>The world bearing the new needle points at: the needle model's tip is its local +Y.</summary>
        public float NeedleBearing()
        {
            // Searched by name under the purple compass, inactive parts included; EnterWorld's
            // needle is named compass_needle, so the result is NaN until other code adds a
            // CustomBuoyNeedle.
            Transform needle = PurpleCompass?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "CustomBuoyNeedle");
            // Bearing ignores height: (1, 0, 0) gives 90, (0, 0, -1) gives 180 and (-1, 0, 0)
            // gives 270, and the +360 and % keep results between 0 and 360.
            return needle == null ? float.NaN : Bearing(needle.rotation * Vector3.up);
        }

        /// <summary>Degrees clockwise from +Z seen from above, 0 to 360.</summary>
        public static float Bearing(Vector3 direction) => (Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + 360f) % 360f;
    }
}
