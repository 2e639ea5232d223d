/*
 * Counts every PropKernal that has a "buoy" child, treats one as lit when its "bouyLight" child is
 * active in the hierarchy, and draws a lit/total counter in the top right corner with IMGUI. Once
 * all are lit, the counter switches to multicolored congratulation text and screen fireworks. A
 * session seed, picked by the host and sent to clients inside the Mirror asset ID of a spawned
 * purple compass, decides each buoy's tint and which unlit buoy is published through static
 * properties as the compass target. Update handles hotkeys, spark motion and session enter/exit,
 * and runs UpdateBuoyCount every half second while the world is ready. LateUpdate then ticks the
 * compass, and OnGUI draws the text and sparks from fields UpdateBuoyCount filled. On the host,
 * loose buoys that the game's save system does not cover get their lit state saved and restored
 * under custom keys.
 */
#nullable disable
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Reflection;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BigWalkLanternPercent
{
    public class TextBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Counter colors picked with Ctrl+Plus/Minus; currentColorIndex is 1-based into this array
        /// and into HudCounterColorNames, so both arrays must keep the same length for the log
        /// lines in Update.
        /// </summary>
        private static readonly Color[] HudCounterColors = {
            new Color(1f, 0.5f, 0f),      // 1 Orange
            new Color(1f, 0.92f, 0f),     // 2 Yellow
            new Color(0.1f, 1f, 0.25f),   // 3 Green
            new Color(0f, 1f, 1f),        // 4 Cyan
            new Color(0.25f, 0.6f, 1f),   // 5 Blue
            new Color(0.75f, 0.35f, 1f),  // 6 Purple
            new Color(1f, 0.25f, 0.8f),   // 7 Pink
            new Color(1f, 0.2f, 0.2f)     // 8 Red
        };
        private static readonly string[] HudCounterColorNames = {
            "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "Red"
        };

        /// <summary>
        /// -1 can never equal an applied seed (UpdateBuoyCount applies 1 or more), so the first
        /// ready pass of each session always generates colors and the victory palette.
        /// </summary>
        private int lastAppliedSessionSeed = -1;
        private int litBuoys = 0;
        private int totalBuoys = 0;
        private string displayText = "Initializing Scanner...";
        private float timer = 0f;
        /// <summary>
        /// Measured in scaled Time.deltaTime, so counting pauses while timeScale is 0; Shift+5 also
        /// triggers an immediate pass.
        /// </summary>
        private float updateInterval = 0.5f;
        /// <summary>
        /// Unscaled time when the world last became ready, or -1 outside a session; the 0.5 s
        /// spawn, 1.5 s restore, 5 s seed fallback and 6 s targeting delays are all measured from
        /// it.
        /// </summary>
        private float worldReadyTime = -1f;
        /// <summary>
        /// Edge detector for WorldManager.isReadyForEffects, so the enter and exit blocks in Update
        /// run once per transition instead of every frame.
        /// </summary>
        private bool worldWasReady = false;

        // Mutable HUD preferences (loaded from config in Start)
        private int currentFontSize = 36;
        /// <summary>
        /// 1-based; LoadHudSettingsFromConfig replaces out-of-range config values with 1, and OnGUI
        /// clamps again before indexing.
        /// </summary>
        private int currentColorIndex = 1;
        private bool showPercentage = false;
        /// <summary>
        /// Set before any entry is read, so a missing plugin entry is not retried every frame and
        /// the field simply keeps its default.
        /// </summary>
        private bool configLoaded = false;

        // Purple buoy compass tracking
        private Transform currentTrackedBuoy = null;
        private Transform currentTrackedBuoyLight = null;
        /// <summary>
        /// Compared with the best candidate each pass so only a real change of target produces a
        /// log line.
        /// </summary>
        private string currentTrackedBuoyKey = null;

        // Caches keyed by instance ID
        private System.Collections.Generic.Dictionary<int, string> buoyKeyCache = new System.Collections.Generic.Dictionary<int, string>();
        /// <summary>
        /// One generated color per buoy instance for the current seed; cleared whenever the applied
        /// seed changes so every buoy is re-tinted.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, Color> buoyVibrantColors = new System.Collections.Generic.Dictionary<int, Color>();
        /// <summary>
        /// Lit state at the last tint; a mismatch makes UpdateBuoyCount re-tint with the lit or
        /// unlit brightness multiplier.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, bool> buoyLastLitState = new System.Collections.Generic.Dictionary<int, bool>();

        // Non-pedestal buoy tracking (loose flares or pedestal-property buoys without StartHome/CurrentHome)
        private System.Collections.Generic.HashSet<int> nonPedestalBuoyIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Buoys whose saved flag has already been read this session; the first check restores, all
        /// later checks only save changes.
        /// </summary>
        private System.Collections.Generic.HashSet<int> restoredBuoyIdsThisLoad = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Last value read or written under each buoy's save key, so SaveManager is only written
        /// when the lit state actually changes.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, bool> nonPedestalSavedStateCache = new System.Collections.Generic.Dictionary<int, bool>();

        public const float NeedleMeshAngleOffset = 180f;
        /// <summary>
        /// Holds 1 or 0; DetermineSpawnPosition consumes a 1 by placing the compass at the nearest
        /// InventorySpawn, and the Shift+R recall writes 0.
        /// </summary>
        public const string LostAndFoundSaveKey = "lantern_percent_compass_laf";
        /// <summary>
        /// The rest of the key is the buoy's deterministic key, for example its savablePropGuid or
        /// a hierarchy path from GetDeterministicBuoyKey.
        /// </summary>
        private const string BuoySaveKeyPrefix = "lp_buoy_lit_";
        /// <summary>
        /// First value handed out when BuildNeutralizedCompassClone renumbers the clone's nonzero
        /// tickets, counting up by one per ticket.
        /// </summary>
        private const ushort BaseCustomTicket = 58624; // 0xE500

        // Custom compass networking & spawn
        private const uint CustomCompassAssetIdBase = 146815488u; // 0x8C03A00
        /// <summary>
        /// Seeds run 1..255 because Random.Range with ints excludes the upper bound; asset IDs
        /// base+0 through base+255 are registered so any seed can arrive in a spawn message.
        /// </summary>
        private const int SessionSeedCount = 256;
        private const float SaveRestoreDelaySeconds = 6f;

        // Cached Il2Cpp delegates for the client spawn handlers
        private SpawnDelegate cachedSpawnDelegate = null;
        /// <summary>
        /// Both converted delegates live in fields so every registration attempt reuses the same
        /// objects instead of converting again.
        /// </summary>
        private UnSpawnDelegate cachedUnspawnDelegate = null;

        /// <summary>
        /// Il2CppInterop creates the managed wrapper through this pointer constructor when Unity
        /// creates the component.
        /// </summary>
        public TextBehaviour(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// The Vector2's y holds world Z; only meaningful while HasUnlitBuoy is true.
        /// </summary>
        public static Vector2 TargetUnlitBuoyXZ { get; private set; }
        public static float CurrentLineLength { get; private set; }
        /// <summary>
        /// Degrees from Atan2(dx, dz), so 0 points along world +Z and 90 along +X.
        /// </summary>
        public static float CurrentLineBearingDeg { get; private set; }
        /// <summary>
        /// Set only after the 6 s targeting delay has chosen a buoy; cleared when all buoys are lit
        /// or the session ends.
        /// </summary>
        public static bool HasUnlitBuoy { get; private set; }
        public static bool AllBuoysLit { get; private set; }

        // World spawn position of the shared map compass
        public static readonly Vector3 MapRoomSpawnPos = new Vector3(-121.6115f, 48.8635f, -505.5f);

        // Session seed determines which buoy is targeted
        public static int SessionSeed { get; private set; } = 0;
        /// <summary>
        /// Seed learned from a spawn message, or set by the host for itself; Update and
        /// UpdateBuoyCount copy it into SessionSeed, and 0 means none is known yet.
        /// </summary>
        private static int receivedNetworkSeed = 0;
        /// <summary>
        /// The one live purple compass on this peer; while it is non-null the host spawns no other,
        /// and a host's client-side spawn handler returns it.
        /// </summary>
        public static GameObject purpleCompassInstance = null;
        /// <summary>
        /// Static, so it outlives the session together with its DontDestroyOnLoad holder and is
        /// reused by later sessions.
        /// </summary>
        private static GameObject compassTemplate = null;
        private static Transform templateHolder = null;
        /// <summary>
        /// When null, UpdateBuoyCount measures the target line from MapRoomSpawnPos instead.
        /// </summary>
        public static Transform ActiveCompassTransform { get; set; } = null;

        // Victory / celebration state
        private System.Collections.Generic.List<string> victoryTextHexColors = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Latches the win so the fireworks start once; any unlit buoy resets it and allows a later
        /// win to celebrate again.
        /// </summary>
        private bool hasWon = false;
        private bool isFireworksActive = false;
        /// <summary>
        /// Unscaled time 20 s after the win; after it no new explosions spawn, but existing sparks
        /// finish their lifetimes.
        /// </summary>
        private float fireworksEndTime = 0f;
        private float nextExplosionTime = 0f;
        private System.Collections.Generic.List<Spark> activeSparks = new System.Collections.Generic.List<Spark>();

        /// <summary>
        /// A class rather than a struct, so the motion loop in Update changes the list elements in
        /// place.
        /// </summary>
        private class Spark
        {
            public Vector2 position;
            public Vector2 velocity;
            public Color color;
            public float lifetime;
        }
        private void Start()
        {
            // Loaded before the first OnGUI, so the counter appears in the configured size and
            // color from the start.
            LoadHudSettingsFromConfig();
            // Register the client spawn handlers for the custom compass
            EnsureSpawnHandlersRegistered();
        }

        /// <summary>
        /// Runs at most once per component because of the configLoaded latch; entries that are null
        /// leave the defaults (36 pt, Orange, no percentage).
        /// </summary>
        private void LoadHudSettingsFromConfig()
        {
            if (configLoaded) return;
            configLoaded = true;

            if (LanternPercentPlugin.FontSizeEntry != null)
            {
                // The font size floor of 10 matches the minimum the Alt+Minus hotkey enforces.
                currentFontSize = Mathf.Max(10, LanternPercentPlugin.FontSizeEntry.Value);
            }
            if (LanternPercentPlugin.ColorIndexEntry != null)
            {
                int colorIdx = LanternPercentPlugin.ColorIndexEntry.Value;
                // Example: a config value of 0 or 9 falls back to 1, Orange.
                if (colorIdx < 1 || colorIdx > HudCounterColors.Length) colorIdx = 1;
                currentColorIndex = colorIdx;
            }
            if (LanternPercentPlugin.ShowPercentageEntry != null)
            {
                showPercentage = LanternPercentPlugin.ShowPercentageEntry.Value;
            }
        }

        private void Update()
        {
            // Lazy load if Start didn't run or config was reloaded
            if (!configLoaded)
            {
                LoadHudSettingsFromConfig();
            }

            // Keep retrying registration until the scene network manager is properly loaded
            EnsureSpawnHandlersRegistered();

            // Synchronize SessionSeed with network updates from Host
            if (receivedNetworkSeed > 0 && SessionSeed != receivedNetworkSeed)
            {
                // Clients learn the seed in OnClientSpawnCompass, outside this Update, so it is
                // copied into SessionSeed here every frame.
                SessionSeed = receivedNetworkSeed;
            }

            // Reset received seed state when disconnected
            if (!NetworkClient.active && !NetworkServer.active && !WorldManager.isReadyForEffects)
            {
                // True only after leaving a game entirely; the next session then starts from seed
                // 0 and the host picks a new one.
                receivedNetworkSeed = 0;
                SessionSeed = 0;
            }

            // Hotkeys for scaling font size (ALT + Plus/Minus)
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // ALT + Plus/Minus adjust size; CTRL + Plus/Minus adjust color.
            // Both keypad keys and the Equals key (which is + unshifted) are accepted for size;
            // the minus side accepts both normal and keypad minus.
            if (alt && !ctrl)
            {
                // Alt without Ctrl: Equals or keypad plus grows the font by 2, minus shrinks it by
                // 2 down to 10 (11 becomes 10); each change is persisted at once.
                if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                {
                    currentFontSize += 2;
                    LanternPercentPlugin.SaveHudSettings(currentFontSize, currentColorIndex, showPercentage);
                }
                else if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                {
                    currentFontSize = Mathf.Max(10, currentFontSize - 2);
                    LanternPercentPlugin.SaveHudSettings(currentFontSize, currentColorIndex, showPercentage);
                }
            }
            if (ctrl && !alt)
            {
                if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                {
                    // Wraps upward, e.g. 3 becomes 4 and 8 becomes (8 % 8) + 1 = 1.
                    currentColorIndex = (currentColorIndex % HudCounterColors.Length) + 1;
                    LanternPercentPlugin.SaveHudSettings(currentFontSize, currentColorIndex, showPercentage);
                    Debug.Log($"[LanternPercent] Counter color set to #{currentColorIndex} ({HudCounterColorNames[currentColorIndex - 1]}).");
                }
                else if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                {
                    // Wraps downward, e.g. 1 becomes 8.
                    currentColorIndex = currentColorIndex <= 1 ? HudCounterColors.Length : currentColorIndex - 1;
                    LanternPercentPlugin.SaveHudSettings(currentFontSize, currentColorIndex, showPercentage);
                    Debug.Log($"[LanternPercent] Counter color set to #{currentColorIndex} ({HudCounterColorNames[currentColorIndex - 1]}).");
                }
            }
            if (shift)
            {
                // [ Shift + 5 ] -> Toggle Percentage Display
                if (Input.GetKeyDown(KeyCode.Alpha5))
                {
                    showPercentage = !showPercentage;
                    LanternPercentPlugin.SaveHudSettings(currentFontSize, currentColorIndex, showPercentage);
                    // Rebuilds displayText now instead of waiting up to half a second for the
                    // timer.
                    UpdateBuoyCount();
                }

                // [ Shift + R Key ] -> Recall purple compass to Map Room
                if (Input.GetKeyDown(KeyCode.R) && purpleCompassInstance != null)
                {
                    // Only the server moves the compass, so on a client the key does nothing;
                    // clearing the flag keeps the next spawn out of Lost & Found.
                    if (NetworkServer.active)
                    {
                        SaveManager.SetIntValue(LostAndFoundSaveKey, 0);
                        BuoyCompassBehaviour.TeleportCompassTo(MapRoomSpawnPos, true);
                        Debug.Log("[LanternPercent] Purple compass recalled to Map Room by Host.");
                    }
                }
            }

            // Fireworks rendering loop
            if (isFireworksActive)
            {
                // Explosions stop after fireworksEndTime; sparks already in flight keep moving
                // below until their lifetime runs out.
                if (Time.unscaledTime > fireworksEndTime)
                {
                    isFireworksActive = false;
                }
                else
                {
                    if (Time.unscaledTime >= nextExplosionTime)
                    {
                        SpawnExplosion();
                        // The next burst comes 0.3 to 1.2 unscaled seconds later, independent of
                        // Time.timeScale.
                        nextExplosionTime = Time.unscaledTime + UnityEngine.Random.Range(0.3f, 1.2f);
                    }
                }
            }

            // Update sparks motion and lifetime
            for (int i = activeSparks.Count - 1; i >= 0; i--)
            {
                // Walking the list backward keeps the remaining indices valid when RemoveAt drops
                // an expired spark.
                Spark s = activeSparks[i];
                s.position += s.velocity * Time.unscaledDeltaTime;
                // GUI coordinates grow downward, so adding to velocity.y pulls sparks toward the
                // bottom of the screen.
                s.velocity.y += 400f * Time.unscaledDeltaTime; // Gravity
                s.lifetime -= Time.unscaledDeltaTime;
                if (s.lifetime <= 0f)
                {
                    activeSparks.RemoveAt(i);
                }
            }

            bool isReady = WorldManager.isReadyForEffects;

            // Handle session change (for new loads or hosting)
            if (!isReady)
            {
                // Runs once on the ready-to-not-ready edge; instance IDs from the old scene do not
                // match new objects, so every per-buoy cache is dropped, while the seed is reset
                // separately by the disconnect check above.
                if (worldWasReady)
                {
                    // Session ended, reset state
                    worldWasReady = false;
                    worldReadyTime = -1f;
                    lastAppliedSessionSeed = -1;
                    currentTrackedBuoy = null;
                    currentTrackedBuoyLight = null;
                    currentTrackedBuoyKey = null;
                    HasUnlitBuoy = false;
                    totalBuoys = 0;
                    litBuoys = 0;
                    buoyKeyCache.Clear();
                    buoyVibrantColors.Clear();
                    buoyLastLitState.Clear();
                    nonPedestalBuoyIds.Clear();
                    restoredBuoyIdsThisLoad.Clear();
                    nonPedestalSavedStateCache.Clear();
                    victoryTextHexColors.Clear();
                }
            }
            else
            {
                // On the ready edge the template is captured first, so both the host spawn and the
                // client spawn handler can clone it, then the loaded buoy roster is snapshotted.
                if (!worldWasReady)
                {
                    // Just entered or resumed ready state
                    worldWasReady = true;
                    worldReadyTime = Time.unscaledTime;

                    // Early capture of Compass Prop before any host spawn attempt
                    GetOrCaptureCompassTemplate();

                    // On fresh session load, snapshot all initial buoys
                    CacheInitialBuoysOnLoad();

                    // HOST ONLY: Generate SessionSeed immediately so compass snapping points to the correct buoy at spawn
                    if (NetworkServer.active)
                    {
                        // Only when no seed exists, so a host returning to the ready state keeps
                        // its seed; Random.Range(1, 256) yields 1..255, matching the range the
                        // client handler accepts.
                        if (SessionSeed == 0)
                        {
                            SessionSeed = UnityEngine.Random.Range(1, SessionSeedCount);
                            receivedNetworkSeed = SessionSeed;
                            Debug.Log($"[LanternPercent] Host initialized SessionSeed = {SessionSeed}");
                        }
                    }
                }

                // HOST ONLY: Spawn the networked custom compass shortly after the world is ready
                if (NetworkServer.active && purpleCompassInstance == null)
                {
                    // Starts 0.5 s after ready and retries every frame until purpleCompassInstance
                    // is set, so a template that appears later is still picked up.
                    if (Time.unscaledTime - worldReadyTime > 0.5f)
                    {
                        TrySpawnNativePurpleCompassOnServer();
                    }
                }

                timer += Time.deltaTime;
                if (timer >= updateInterval)
                {
                    // Reset to zero rather than reduced by the interval, so a long frame produces
                    // one pass instead of a burst of catch-up passes.
                    timer = 0f;
                    UpdateBuoyCount();
                }
            }
        }

        private void LateUpdate()
        {
            // LateUpdate follows every Update of the frame, so the compass tick reads this frame's
            // target and line values.
            if (BuoyCompassBehaviour.Instance != null)
            {
                BuoyCompassBehaviour.Instance.TickCompass();
            }
        }

        // ══════════════════════ BUOY SAVE / RESTORE & ROSTER CACHING ══════════════════════

        private void CacheInitialBuoysOnLoad()
        {
            // Runs once per ready edge; any exception is logged as a warning and the roster stays
            // partly filled, with UpdateBuoyCount classifying the remaining buoys on its passes.
            try
            {
                PropKernal[] allKernals = UnityEngine.Object.FindObjectsOfType<PropKernal>();
                if (allKernals == null) return;
                int cached = 0;
                foreach (PropKernal kernal in allKernals)
                {
                    if (kernal == null) continue;
                    Transform bTransform = kernal.transform.Find("buoy");
                    if (bTransform == null) continue;
                    int instanceId = kernal.GetInstanceID();
                    // Called for its side effect of filling buoyKeyCache, so a path-based key
                    // reflects the hierarchy at load even if the buoy is later reparented.
                    GetDeterministicBuoyKey(kernal, bTransform); // Resolve and cache the stable key
                    
                    if (DetectNonPedestalBuoy(kernal))
                    {
                        // HashSet.Add returns false for an ID already tracked, so the log counts
                        // only newly tracked buoys.
                        if (nonPedestalBuoyIds.Add(instanceId))
                        {
                            cached++;
                        }
                    }
                }
                Debug.Log($"[LanternPercent] Cached initial buoy roster ({cached} non-pedestal/unsaved buoy(s) tracked for custom save/restore).");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LanternPercent] CacheInitialBuoysOnLoad warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Three tests in order: a loose prop name without startHome, a Prop with neither startHome
        /// nor currentHome, or TrackedPeckState components none of which carries a save GUID;
        /// anything else returns false.
        /// </summary>
        private bool DetectNonPedestalBuoy(PropKernal kernal)
        {
            Prop propComp = kernal.GetComponentInParent<Prop>();
            GameObject rootGO = propComp != null ? propComp.gameObject : kernal.gameObject;
            
            // BuoyProp and BuoyRedProp are loose/held prop names.
            // Pedestal buoys have a start home and are supported by the base Prop load system.
            string goName = rootGO.name;
            if (goName.StartsWith("BuoyProp", StringComparison.Ordinal) ||
                goName.StartsWith("BuoyRedProp", StringComparison.Ordinal))
            {
                // A loose-named buoy that does have a startHome is not decided here and falls
                // through to the later tests.
                if (propComp == null || propComp.startHome == null) return true;
            }

            // Parent has no starting home (orphan-spawned / loose in world)
            if (propComp != null && propComp.startHome == null && propComp.currentHome == null)
            {
                return true; // Loose, natural-save failure
            }

            // System fallback: contains TrackedPeckState with fields but no saveIdentity.saveGuid
            TrackedPeckState[] peckStates = rootGO.GetComponentsInChildren<TrackedPeckState>(true);
            // Buoys without any TrackedPeckState skip this test and return false.
            if (peckStates != null && peckStates.Length > 0)
            {
                bool hasValidSaveGuid = false;
                foreach (TrackedPeckState tps in peckStates)
                {
                    if (tps != null && tps.saveIdentity != null && !string.IsNullOrEmpty(tps.saveIdentity.saveGuid))
                    {
                        hasValidSaveGuid = true;
                        break;
                    }
                }
                if (!hasValidSaveGuid)
                {
                    return true; // TrackedPeckState but no save identity guid
                }
            }

            return false;
        }

        /// <summary>
        /// Called only from UpdateBuoyCount on the server, for a tracked buoy whose saved flag is 1
        /// but which loaded unlit.
        /// </summary>
        private void RestoreNonPedestalBuoyOnServer(PropKernal kernal, Transform buoyTransform, Transform lightTransform, string buoyKey)
        {
            if (!NetworkServer.active || kernal == null) return;
            try
            {
                Prop propComp = kernal.GetComponentInParent<Prop>();
                GameObject rootGO = propComp != null ? propComp.gameObject : kernal.gameObject;
                
                bool peckRestored = false;
                TrackedPeckState[] peckStates = rootGO.GetComponentsInChildren<TrackedPeckState>(true);
                if (peckStates != null)
                {
                    foreach (TrackedPeckState tps in peckStates)
                    {
                        if (tps == null) continue;
                        // States below 1 are raised to 1 and higher states are left alone;
                        // peckRestored only records that a peck component was found, not that a
                        // state changed.
                        if (tps.currentPeckContext.state < 1)
                        {
                            tps.SetState(1);
                        }
                        peckRestored = true;
                    }
                }
                
                PeckSwitch[] switches = rootGO.GetComponentsInChildren<PeckSwitch>(true);
                if (switches != null)
                {
                    foreach (PeckSwitch sw in switches)
                    {
                        if (sw != null && sw.trackedStateSystem != null)
                        {
                            if (sw.trackedStateSystem.currentPeckContext.state < 1)
                            {
                                sw.trackedStateSystem.SetState(1);
                            }
                            peckRestored = true;
                        }
                    }
                }
                
                // Also force physical children active (defense-in-depth)
                if (lightTransform != null && !lightTransform.gameObject.activeSelf)
                {
                    lightTransform.gameObject.SetActive(true);
                }
                
                // Inactive descendants named LobbyFlareMesh are switched on as well; active ones
                // are left as they are.
                Transform[] allChildren = rootGO.GetComponentsInChildren<Transform>(true);
                if (allChildren != null)
                {
                    foreach (Transform child in allChildren)
                    {
                        if (child != null && child.name == "LobbyFlareMesh" && !child.gameObject.activeSelf)
                        {
                            child.gameObject.SetActive(true);
                        }
                    }
                }
                
                Debug.Log($"[LanternPercent] Restored saved lit state for non-pedestal buoy '{buoyKey}' (via PeckState={peckRestored}).");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LanternPercent] Failed to restore non-pedestal buoy '{buoyKey}': " + ex.Message);
            }
        }

        // ══════════════════════ DETERMINISTIC KEYS & COLORS ══════════════════════

        private void EnsureSpawnHandlersRegistered()
        {
            // Called from Start and every Update; base+1 serves as the marker for the whole range,
            // so the 256-entry loop runs until one attempt succeeds, and again if the handler
            // table is later emptied.
            try
            {
                // If we already have custom handlers registered, we are done
                if (NetworkClient.spawnHandlers != null && NetworkClient.spawnHandlers.ContainsKey(CustomCompassAssetIdBase + 1))
                {
                    return;
                }

                // Cache Il2Cpp delegates to prevent GC and stale function pointers
                if (cachedSpawnDelegate == null)
                {
                    // ConvertDelegate wraps the managed methods as IL2CPP SpawnDelegate and
                    // UnSpawnDelegate objects that Mirror's native side can invoke.
                    cachedSpawnDelegate = DelegateSupport.ConvertDelegate<SpawnDelegate>(new Func<UnityEngine.Vector3, uint, UnityEngine.GameObject>(OnClientSpawnCompass));
                }
                if (cachedUnspawnDelegate == null)
                {
                    cachedUnspawnDelegate = DelegateSupport.ConvertDelegate<UnSpawnDelegate>(new Action<UnityEngine.GameObject>(OnClientUnSpawnCompass));
                }

                // Register range of 256 custom asset IDs so clients properly sync any random SessionSeed spawned by the host
                for (uint offset = 0; offset < SessionSeedCount; offset++)
                {
                    uint customAssetId = CustomCompassAssetIdBase + offset;
                    // Base+0 is registered too, although the host never spawns with seed 0.
                    NetworkClient.RegisterSpawnHandler(customAssetId, cachedSpawnDelegate, cachedUnspawnDelegate);
                }
                Debug.Log("[LanternPercent] Registered Mirror client spawn handlers for PurpleBuoyCompass.");
            }
            catch
            {
                // Ignore if called before IL2CPP MonoBehaviour is fully created
            }
        }

        /// <summary>
        /// Invoked by Mirror on a client when a spawn message carries one of the registered asset
        /// IDs; the seed is read from the ID before the clone is built so its tint and target use
        /// it.
        /// </summary>
        private UnityEngine.GameObject OnClientSpawnCompass(Vector3 position, uint assetId)
        {
            try
            {
                // Derive SessionSeed from assetId to bypass network replication race conditions
                int inferredSeed = (int)assetId - (int)CustomCompassAssetIdBase;
                // Example: asset ID base+37 sets the seed to 37, while base+0 or an ID outside the
                // range leaves the current seed unchanged.
                if (inferredSeed > 0 && inferredSeed < SessionSeedCount)
                {
                    receivedNetworkSeed = inferredSeed;
                    SessionSeed = inferredSeed;
                }

                // Safeguard: If the local host player is acting as a networked client, avoid duplicate clones
                if (NetworkServer.active && purpleCompassInstance != null)
                {
                    // On a host, the server side already built and spawned the clone, so the local
                    // client half gets that same object instead of a second compass.
                    return purpleCompassInstance; // Return existing authoritative server instance
                }

                Debug.Log($"[LanternPercent] Client received networked PurpleBuoyCompass from Host at {position} (SessionSeed = {SessionSeed}).");

                // false means the compass is not anchored on the server side; only the host's
                // TrySpawn path passes true.
                GameObject clone = BuildNeutralizedCompassClone(position, false); // Client building locally
                if (clone != null)
                {
                    purpleCompassInstance = clone;
                    return clone;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[LanternPercent] OnClientSpawnCompass error: " + ex.Message);
            }

            // Minimal harmless fallback
            GameObject fallback = new GameObject("PurpleBuoyCompass_Placeholder");
            fallback.transform.position = position;
            // Gives Mirror a NetworkIdentity to bind the network object to even when the real
            // clone could not be built.
            fallback.AddComponent<NetworkIdentity>();
            return fallback;
        }

        private void OnClientUnSpawnCompass(UnityEngine.GameObject spawned)
        {
            if (spawned != null)
            {
                // Clears the static only when the destroyed object is the tracked compass, so a
                // later spawn message builds a fresh clone.
                if (purpleCompassInstance == spawned) purpleCompassInstance = null;
                UnityEngine.Object.Destroy(spawned);
            }
        }

        /// <summary>
        /// FNV-1a hash over an ASCII string, mixed with a seed.
        /// </summary>
        public static int DeterministicHash(string text, int seed)
        {
            // Each UTF-16 code unit is XORed in and multiplied by the FNV prime, then a
            // shift-multiply finalizer spreads the bits; null or empty text hashes only the seed.
            unchecked
            {
                // The seed is mixed into the starting value, so one key gives unrelated results
                // under the different seeds UpdateBuoyCount uses for priority and color.
                uint hash = 2166136261u ^ (uint)seed;
                if (!string.IsNullOrEmpty(text))
                {
                    foreach (char c in text)
                    {
                        hash ^= c;
                        hash *= 16777619u;
                    }
                }
                // Fold once more so adjacent seeds (consecutive SessionSeed ints) don't yield trivially
                // correlated vibrant colors.
                hash ^= hash >> 16;
                hash *= 0x85ebca6bu;
                hash ^= hash >> 13;
                hash *= 0xc2b2ae35u;
                hash ^= hash >> 16;
                // Masking the sign bit keeps the result in 0..int.MaxValue, a nonnegative seed and
                // sort score.
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// Builds a key from save GUIDs or the scene path rather than the instance ID, which
        /// differs between peers and loads; results are cached per instance ID until the session
        /// ends.
        /// </summary>
        private string GetDeterministicBuoyKey(PropKernal kernal, Transform buoyTransform)
        {
            int instanceId = kernal.GetInstanceID();
            string cached;
            // The buoyTransform argument takes no part in the key; only the kernal and its Prop
            // root are inspected.
            if (buoyKeyCache.TryGetValue(instanceId, out cached))
            {
                return cached;
            }

            // Root Prop savablePropGuid
            Prop propComp = kernal.GetComponentInParent<Prop>();
            // First choice: the root Prop's savablePropGuid.
            if (propComp != null && !string.IsNullOrEmpty(propComp.savablePropGuid))
            {
                buoyKeyCache[instanceId] = propComp.savablePropGuid;
                return propComp.savablePropGuid;
            }

            Transform rootTransform = propComp != null ? propComp.transform : kernal.transform;
            
            // SaveIdentity.saveGuid anywhere in hierarchy
            SaveIdentity saveIdentity = propComp != null ? propComp.GetComponentInChildren<SaveIdentity>(true) : null;
            // Second choice: a SaveIdentity anywhere under the Prop root, inactive objects
            // included, then anywhere under the kernal.
            if (saveIdentity == null)
            {
                saveIdentity = kernal.GetComponentInChildren<SaveIdentity>(true);
            }

            if (saveIdentity != null && !string.IsNullOrEmpty(saveIdentity.saveGuid))
            {
                buoyKeyCache[instanceId] = saveIdentity.saveGuid;
                return saveIdentity.saveGuid;
            }

            // Stable path RootTransform.GetSiblingIndex() chain
            System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
            // Last choice: the path from the scene root down, climbing parents and prepending each
            // level with Insert(0). Example: World at index 0, Buoys at 3, BuoyProp at 2 gives
            // "/World[0]/Buoys[3]/BuoyProp[2]".
            Transform current = rootTransform;
            while (current != null)
            {
                sb.Insert(0, $"/{current.name}[{current.GetSiblingIndex()}]");
                current = current.parent;
            }
            string pathKey = sb.ToString();
            buoyKeyCache[instanceId] = pathKey;
            return pathKey;
        }

        /// <summary>
        /// Creates a saturated color: hue outside [0, 0.11), saturation in [0.85, 1], full value.
        /// </summary>
        public static Color GenerateVibrantColor(System.Random rng)
        {
            // Draws twice from rng, so a generator seeded with the same value always yields the
            // same color. Example: a first draw of 0.5 maps to hue 0.11 + 0.5 * 0.89 = 0.555.
            float h = (float)rng.NextDouble(); // uniform hue [0,1)
            // Skip the orange/red range [0, 0.11).
            h = 0.11f + h * (1f - 0.11f);
            // Guards against float rounding pushing the remapped hue to 1.
            if (h >= 1f) h -= 1f;
            float s = 0.85f + (float)rng.NextDouble() * 0.15f; // [0.85,1]
            Color color = Color.HSVToRGB(h, s, 1f);

            // Bring up dark blues/purples slightly
            float luminance = 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;
            // Weighted luma: pure blue (0, 0, 1) scores 0.114, so red and green are raised to 0.35
            // and 0.45, giving (0.35, 0.45, 1).
            if (luminance < 0.45f)
            {
                color.r = Mathf.Max(color.r, 0.35f);
                color.g = Mathf.Max(color.g, 0.45f);
            }

            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Fills victoryTextHexColors with count opaque "#RRGGBB" strings derived from the seed.
        /// </summary>
        private void GenerateVictoryTextPalette(int count, int seed)
        {
            // Seeded through DeterministicHash, so peers sharing a seed build the same list; the
            // 64 entries UpdateBuoyCount asks for cover every letter of the win message.
            victoryTextHexColors.Clear();
            System.Random rng = new System.Random(DeterministicHash("VictoryPalette", seed));
            for (int i = 0; i < count; i++)
            {
                Color c = GenerateVibrantColor(rng);
                victoryTextHexColors.Add("#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c));
            }
        }

        private void ApplyVibrantBuoyColor(PropKernal kernal, Transform buoyTransform, Transform lightTransform, Color vibrantColor, bool isLit)
        {
            try
            {
                // Pure saturated color, brighter when lit. No blending with white, so hues stay stable and distinct.
                Color pureColor = isLit ? vibrantColor * 1.35f : vibrantColor * 1.15f;
                // Multiplying a Color scales alpha too (for example to 1.35), so alpha is set back
                // to 1; RGB may exceed 1.
                pureColor.a = 1f;

                // 1. Update PropertyBlockHelper colorSettings (robust masking and emission intensity)
                PropertyBlockHelper[] helpers = kernal.GetComponentsInChildren<PropertyBlockHelper>(true);
                if (helpers != null)
                {
                    foreach (PropertyBlockHelper helper in helpers)
                    {
                        if (helper == null) continue;
                        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<PropertyBlockHelper.ColorSetting> settings = helper.colorSettings;
                        if (settings != null && settings.Length > 0)
                        {
                            for (int i = 0; i < settings.Length; i++)
                            {
                                PropertyBlockHelper.ColorSetting s = settings[i];
                                s.color = pureColor;
                                // Each ColorSetting is a value copy, so the changed copy is
                                // written back before Refresh applies the settings.
                                settings[i] = s; // Write struct copy back to array
                            }
                            helper.Refresh();
                        }
                    }
                }

                // 2. Update MeshRenderer materials directly and any child mesh blocks
                MeshRenderer[] meshRenderers = kernal.GetComponentsInChildren<MeshRenderer>(true);
                if (meshRenderers != null)
                {
                    foreach (MeshRenderer renderer in meshRenderers)
                    {
                        if (renderer == null) continue;
                        
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        // Reading the current block first keeps the renderer's other overrides;
                        // renderers matching neither name get their block written back unchanged.
                        renderer.GetPropertyBlock(block);

                        // Strong defensive targeting: match named transform or standard names
                        if (renderer.gameObject.name == "LobbyFlareMesh")
                        {
                            // Specific lobby flare glow target (always vibrant)
                            block.SetColor("_MainColor", vibrantColor);
                            block.SetColor("_TintColor", vibrantColor);
                            block.SetColor("_Color", vibrantColor);
                        }
                        else if (renderer.transform == buoyTransform || renderer.gameObject.name.StartsWith("buoy", StringComparison.OrdinalIgnoreCase))
                        {
                            // Clean whole-buoy tint (pure hue, stays distinct from other buoys' hues). Only the
                            // _TintColor/_MainColor/_Color/_BaseColor overrides — no emission/white property writes, which
                            // would blend the hue toward white.
                            block.SetColor("_TintColor", pureColor);
                            // _MainColor keeps the unscaled hue while _TintColor, _Color and
                            // _BaseColor carry the lit or unlit brightness.
                            block.SetColor("_MainColor", vibrantColor);
                            block.SetColor("_Color", pureColor);
                            block.SetColor("_BaseColor", pureColor);
                        }

                        renderer.SetPropertyBlock(block);
                    }
                }

                // 3. Update light components directly
                if (lightTransform != null)
                {
                    // The named bouyLight is colored first, then every Light under the kernal,
                    // inactive ones included.
                    Light l = lightTransform.GetComponent<Light>();
                    if (l != null) l.color = vibrantColor;
                }
                Light[] childLights = kernal.GetComponentsInChildren<Light>(true);
                if (childLights != null)
                {
                    foreach (Light l in childLights)
                    {
                        if (l != null) l.color = vibrantColor;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LanternPercent] Failed to tint buoy: " + ex.Message);
            }
        }

        private void SpawnExplosion()
        {
            // Centers stay at least 100 px from either side and in the top half of the screen,
            // since GUI y is measured downward.
            float x = UnityEngine.Random.Range(100f, Screen.width - 100f);
            float y = UnityEngine.Random.Range(50f, Screen.height / 2f);

            // A System.Random seeded from Unity's generator lets GenerateVibrantColor be reused;
            // every spark of one burst shares its color.
            System.Random rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            Color baseColor = GenerateVibrantColor(rng);

            // 40 to 79 sparks (the upper bound is excluded), directions uniform around the circle,
            // speeds 50 to 250 px/s, lifetimes 1 to 2.5 s.
            int sparkCount = UnityEngine.Random.Range(40, 80);
            for (int i = 0; i < sparkCount; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float speed = UnityEngine.Random.Range(50f, 250f);
                
                activeSparks.Add(new Spark
                {
                    position = new Vector2(x, y),
                    velocity = new Vector2(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed),
                    color = new Color(baseColor.r, baseColor.g, baseColor.b, 1f),
                    lifetime = UnityEngine.Random.Range(1.0f, 2.5f)
                });
            }
        }

        /// <summary>
        /// Example: a target at XZ (3, 4) with the compass at the origin gives length 5 and bearing
        /// atan2(3, 4), about 36.9 degrees; without an unlit buoy both become 0.
        /// </summary>
        public static void CalculateLineFromCompass(Vector3 compassWorldPos)
        {
            if (!HasUnlitBuoy)
            {
                CurrentLineLength = 0f;
                CurrentLineBearingDeg = 0f;
                return;
            }

            float dx = TargetUnlitBuoyXZ.x - compassWorldPos.x;
            float dz = TargetUnlitBuoyXZ.y - compassWorldPos.z;
            
            CurrentLineLength = Mathf.Sqrt(dx * dx + dz * dz);
            CurrentLineBearingDeg = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Returns the Lost &amp; Found position only when the saved flag is 1 and an
        /// InventorySpawn exists; every other case, including exceptions, returns MapRoomSpawnPos.
        /// </summary>
        private Vector3 DetermineSpawnPosition(out bool spawnedInLostAndFound)
        {
            spawnedInLostAndFound = false;
            try
            {
                int flagValue = SaveManager.GetIntValue(LostAndFoundSaveKey, 0, false);
                if (flagValue == 1)
                {
                    // Cleared before the search, so the flag affects one spawn only; if no
                    // InventorySpawn is found, the compass still goes to the Map Room.
                    SaveManager.SetIntValue(LostAndFoundSaveKey, 0);
                    
                    InventorySpawn[] inventorySpawns = UnityEngine.Object.FindObjectsOfType<InventorySpawn>();
                    if (inventorySpawns != null && inventorySpawns.Length > 0)
                    {
                        // Distance is measured from the main camera, or from the world origin when
                        // there is none.
                        Vector3 playerPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                        
                        InventorySpawn bestSpawn = inventorySpawns[0];
                        float bestDistance = float.MaxValue;
                        
                        foreach (InventorySpawn s in inventorySpawns)
                        {
                            if (s == null) continue;
                            float dist = Vector3.Distance(playerPos, s.transform.position);
                            if (dist < bestDistance)
                            {
                                bestDistance = dist;
                                bestSpawn = s;
                            }
                        }

                        if (bestSpawn != null)
                        {
                            // The caller passes !inLaf as anchorOnServer, so a Lost & Found
                            // compass is not anchored.
                            spawnedInLostAndFound = true;
                            Vector3 lafPos = bestSpawn.GetNextSpawnPosition();
                            Debug.Log($"[LanternPercent] Spawning Purple Compass in Lost & Found at {lafPos}");
                            return lafPos;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LanternPercent] Could not query InventorySpawn, defaulting to Map Room: " + ex.Message);
            }

            return MapRoomSpawnPos;
        }

        // ─────────────────── Template capture / neutralized clone building ───────────────────

        private static GameObject GetOrCaptureCompassTemplate()
        {
            // Static and cached, so the first successful capture is reused by every later spawn,
            // on host and client alike.
            if (compassTemplate != null) return compassTemplate;

            // Inactive props are included, so a compass prop that starts disabled can still serve
            // as the source.
            Prop[] allProps = UnityEngine.Object.FindObjectsByType<Prop>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (allProps == null) return null;

            Prop templateProp = null;
            foreach (Prop p in allProps)
            {
                if (p == null || p.gameObject == null) continue;

                string name = p.gameObject.name;
                // Excludes purple clones and the template copy itself, whose name
                // "CompassProp_LP_Template" also starts with CompassProp; the first match in
                // search order wins.
                if (name.StartsWith("CompassProp", StringComparison.Ordinal) &&
                    !name.Contains("PurpleBuoyCompass") &&
                    !name.Contains("LP_Template"))
                {
                    templateProp = p;
                    break;
                }
            }

            // Null until a matching compass prop exists; callers retry on later frames.
            if (templateProp == null) return null;

            // Stash template aside in an inactive holder
            if (templateHolder == null)
            {
                // An inactive, DontDestroyOnLoad parent keeps the template alive across scene
                // loads and stops its components from running.
                GameObject holderObj = new GameObject("LP_Compass_Template_Holder");
                holderObj.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holderObj);
                templateHolder = holderObj.transform;
            }

            bool originalActive = templateProp.gameObject.activeSelf;
            GameObject templateCopy;
            try
            {
                // The source is disabled during Instantiate so the copy is created inactive; the
                // finally block re-enables it even if Instantiate throws, but only if it was
                // active before.
                templateProp.gameObject.SetActive(false);
                templateCopy = UnityEngine.Object.Instantiate(templateProp.gameObject, templateHolder);
            }
            finally
            {
                if (originalActive) templateProp.gameObject.SetActive(true);
            }

            templateCopy.name = "CompassProp_LP_Template";
            templateCopy.SetActive(false); // inert

            // Clear sceneId from the inert template
            NetworkIdentity tni = templateCopy.GetComponent<NetworkIdentity>();
            if (tni != null)
            {
                // A zero sceneId keeps the copy, and every clone made from it, from carrying the
                // source object's scene identity.
                tni.sceneId = 0UL;
            }

            compassTemplate = templateCopy;
            return compassTemplate;
        }

        /// <summary>
        /// Builds a disconnected, inert purple BuoyCompass clone from the hidden CompassProp template.
        /// </summary>
        private static GameObject BuildNeutralizedCompassClone(Vector3 targetSpawnPos, bool anchorOnServer)
        {
            // The template is inactive, so Instantiate yields an inactive clone and every edit
            // below happens before any of its components enable; it is activated only near the
            // end.
            GameObject baseTemplate = GetOrCaptureCompassTemplate();
            if (baseTemplate == null) return null;

            GameObject clone = UnityEngine.Object.Instantiate(baseTemplate, targetSpawnPos, Quaternion.identity);
            clone.name = "PurpleBuoyCompass";

            NetworkIdentity ni = clone.GetComponent<NetworkIdentity>();
            if (ni != null)
            {
                ni.sceneId = 0UL;
                // The non-public setter is found by reflection; when the property or setter is
                // missing, the call is skipped.
                MethodInfo setSpawned = GetPrivatePropertySetter<NetworkIdentity>("hasSpawned");
                setSpawned?.Invoke(ni, new object[] { false });
            }

            Prop propComponent = clone.GetComponent<Prop>();
            if (propComponent != null)
            {
                // Cleared so the clone carries none of the source compass's save name or start
                // home.
                propComponent.saveablePropName = default(SaveablePropName);
                propComponent.propSaveType = PropSaveType.SavablePropTypeId;
                propComponent.startHome = null;

                // Clear truly external switch references but retain default local pickup triggers so compass can be grabbed
                if (propComponent.useHeldSwitch != null && !propComponent.useHeldSwitch.transform.IsChildOf(clone.transform))
                    propComponent.useHeldSwitch = null;
                if (propComponent.useHeldUpSwitch != null && !propComponent.useHeldUpSwitch.transform.IsChildOf(clone.transform))
                    propComponent.useHeldUpSwitch = null;
                if (propComponent.onDropSwitch != null && !propComponent.onDropSwitch.transform.IsChildOf(clone.transform))
                    propComponent.onDropSwitch = null;
                if (propComponent.onEjectSwitch != null && !propComponent.onEjectSwitch.transform.IsChildOf(clone.transform))
                    propComponent.onEjectSwitch = null;
                if (propComponent.onUseAsKey != null && !propComponent.onUseAsKey.transform.IsChildOf(clone.transform))
                    propComponent.onUseAsKey = null;
                if (propComponent.onPickUpSwitch != null && !propComponent.onPickUpSwitch.transform.IsChildOf(clone.transform))
                    propComponent.onPickUpSwitch = null;
            }

            // DestroyImmediate removes the components at once, before activation, rather than at
            // the end of the frame.
            SaveIdentity[] saveIdentities = clone.GetComponentsInChildren<SaveIdentity>(true);
            if (saveIdentities != null)
            {
                foreach (SaveIdentity si in saveIdentities)
                {
                    UnityEngine.Object.DestroyImmediate(si);
                }
            }

            // One counter is shared by homes, switches and peck states: the first nonzero ticket
            // becomes 58624, the next 58625, and so on, while zero tickets stay zero.
            ushort nextTicket = BaseCustomTicket; // 0xE500

            PropHome[] homes = clone.GetComponentsInChildren<PropHome>(true);
            if (homes != null)
            {
                foreach (PropHome home in homes)
                {
                    if (home == null || home.ticket == 0) continue;
                    home.ticket = nextTicket++;
                }
            }

            PeckSwitch[] switches = clone.GetComponentsInChildren<PeckSwitch>(true);
            if (switches != null)
            {
                foreach (PeckSwitch sw in switches)
                {
                    if (sw == null || sw.ticket == 0) continue;
                    sw.ticket = nextTicket++;
                }
            }

            TrackedPeckState[] peckStates = clone.GetComponentsInChildren<TrackedPeckState>(true);
            if (peckStates != null)
            {
                foreach (TrackedPeckState tps in peckStates)
                {
                    if (tps == null) continue;
                    tps.saveIdentity = null;
                    // Peck states lose their save identity and save system, so the clone's switch
                    // states are not written by the game's save.
                    tps.savableSystem = SavableSystem.Neither;
                    if (tps.ticket != 0)
                    {
                        tps.ticket = nextTicket++;
                    }
                }
            }

            Transform kernalTransform = clone.transform.Find("Kernal");
            if (kernalTransform != null)
            {
                // The Kernal child is moved to the root's origin so the anchor sits exactly on the
                // spawn position.
                kernalTransform.localPosition = Vector3.zero;
                kernalTransform.localRotation = Quaternion.identity;
            }

            GameObject anchorHost = kernalTransform != null ? kernalTransform.gameObject : clone;
            // Added to the Kernal child when present, otherwise to the root; InitializeAnchor runs
            // before SetActive, so the anchor data is set before the clone enables.
            BuoyCompassBehaviour compassBehaviour = anchorHost.AddComponent<BuoyCompassBehaviour>();
            compassBehaviour.InitializeAnchor(clone, targetSpawnPos, anchorOnServer);

            clone.SetActive(true);

            if (ni != null)
            {
                // Set after activation, again through reflection and skipped when the setter is
                // missing.
                MethodInfo setSpawnedFromInst = GetPrivatePropertySetter<NetworkIdentity>("SpawnedFromInstantiate");
                setSpawnedFromInst?.Invoke(ni, new object[] { false });
            }

            return clone;
        }

        private void TrySpawnNativePurpleCompassOnServer()
        {
            // Returns without effect on clients, so only the server spawns.
            if (!NetworkServer.active) return;

            try
            {
                // Generate random SessionSeed if not already set
                if (SessionSeed <= 0 || SessionSeed >= SessionSeedCount)
                {
                    // Repairs a seed outside 1..255, so the asset ID below always falls in the
                    // client's registered range.
                    SessionSeed = UnityEngine.Random.Range(1, SessionSeedCount);
                }
                receivedNetworkSeed = SessionSeed; // Host doesn't rely on replication

                // The lost and found flag is read only once there is a template to build the
                // compass from, so a spawn retried for a late template still finds it set.
                if (GetOrCaptureCompassTemplate() == null) return;

                bool inLaf;
                Vector3 targetSpawnPos = DetermineSpawnPosition(out inLaf);

                // Returns early when no clone is built, so Update retries on the next frame.
                GameObject compassClone = BuildNeutralizedCompassClone(targetSpawnPos, !inLaf);
                if (compassClone == null) return;

                purpleCompassInstance = compassClone;

                // Dynamic AssetId based on SessionSeed to inject seed info into the spawn packet itself!
                uint customAssetId = CustomCompassAssetIdBase + (uint)SessionSeed;

                // Example: seed 37 spawns with asset ID base+37, and each client's
                // OnClientSpawnCompass reads 37 back out of it.
                NetworkServer.Spawn(compassClone, customAssetId, null);

                Prop propComp = compassClone.GetComponent<Prop>();
                if (propComp != null)
                {
                    try
                    {
                        // A failing ServerSetUnpinned is ignored so SetLoose still runs.
                        propComp.ServerSetUnpinned();
                    }
                    catch { }
                    propComp.SetLoose();
                }

                // Anchored only when not placed in Lost & Found, matching the anchorOnServer value
                // the clone was built with.
                BuoyCompassBehaviour.TeleportCompassTo(targetSpawnPos, !inLaf);

                NetworkIdentity ni = compassClone.GetComponent<NetworkIdentity>();
                Debug.Log($"[LanternPercent] Host spawned networked PurpleBuoyCompass at {targetSpawnPos} (netId={(ni != null ? ni.netId : 0)}, SessionSeed={SessionSeed})!");
            }
            catch (Exception ex)
            {
                Debug.LogError("[LanternPercent] Failed to spawn native compass on server: " + ex.Message);
            }
        }

        internal static MethodInfo GetPrivatePropertySetter<T>(string propertyName)
        {
            // Public and non-public instance properties are searched, and GetSetMethod(true) also
            // returns a private setter; null comes back when either is missing.
            PropertyInfo prop = typeof(T).GetProperty(propertyName,
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            return prop?.GetSetMethod(true);
        }

        // ─────────────────── Buoy Counter & Dynamic Lighting ───────────────────

        private void UpdateBuoyCount()
        {
            // One pass: sync the seed, count and classify every buoy, save or restore loose buoys
            // on the host, tint, pick the shared target, then rebuild displayText; any exception
            // leaves the previous counts and text in place.
            try
            {
                PropKernal[] allKernals = UnityEngine.Object.FindObjectsOfType<PropKernal>();
                if (allKernals == null) return;

                // Synchronize SessionSeed from network updates for clients
                if (receivedNetworkSeed > 0 && SessionSeed != receivedNetworkSeed)
                {
                    SessionSeed = receivedNetworkSeed;
                }

                // Session Seed tracking
                float elapsedSinceLoad = worldReadyTime > 0 ? (Time.unscaledTime - worldReadyTime) : 0f;
                // Example: seed still 0 at 3 s, so colors and target wait; at 5 s the pass falls
                // back to seed 1.
                bool sessionSeedReady = SessionSeed > 0 || elapsedSinceLoad >= 5.0f;
                int currentSessionSeed = SessionSeed > 0 ? SessionSeed : 1;

                // A seed change, such as a client receiving the host's seed after falling back to
                // 1, clears both color caches so every buoy is re-tinted with the new seed.
                if (sessionSeedReady && currentSessionSeed != lastAppliedSessionSeed)
                {
                    lastAppliedSessionSeed = currentSessionSeed;
                    buoyVibrantColors.Clear();
                    buoyLastLitState.Clear();

                    // Pre-generate victory text colors for CURRENT session
                    GenerateVictoryTextPalette(64, currentSessionSeed);

                    Debug.Log($"[LanternPercent] Applying synchronized buoy colors using SessionSeed = {currentSessionSeed}.");
                }

                int currentTotal = 0;
                int currentLit = 0;

                // Rebuilt each pass, so the target is chosen only among buoys that are unlit right
                // now.
                System.Collections.Generic.List<UnlitBuoyEntry> unlitBuoys = new System.Collections.Generic.List<UnlitBuoyEntry>();

                foreach (PropKernal kernal in allKernals)
                {
                    if (kernal == null) continue;

                    // The child names are matched exactly, spelling included; a kernal without a
                    // "buoy" child is not counted.
                    Transform buoyTransform = kernal.transform.Find("buoy");
                    Transform lightTransform = kernal.transform.Find("bouyLight");

                    if (buoyTransform != null)
                    {
                        currentTotal++;
                        int instanceId = kernal.GetInstanceID();
                        // A missing light object counts as unlit.
                        bool isLit = lightTransform != null && lightTransform.gameObject.activeInHierarchy;
                        string deterministicKey = GetDeterministicBuoyKey(kernal, buoyTransform);

                        // Determine if pedestal support is active to be safe for save/restore loose/custom buoys
                        bool isTrackedNonPedestal = nonPedestalBuoyIds.Contains(instanceId);
                        // Buoys not yet tracked are tested again on every pass, so buoys that
                        // appear after load still get classified.
                        if (!isTrackedNonPedestal)
                        {
                            if (DetectNonPedestalBuoy(kernal))
                            {
                                nonPedestalBuoyIds.Add(instanceId);
                                isTrackedNonPedestal = true;
                            }
                        }

                        // Host-side Save & Restore Logic for non-pedestal buoys
                        if (NetworkServer.active && isTrackedNonPedestal && worldReadyTime > 0f)
                        {
                            // Host only; clients never read or write these flags.
                            string saveKey = BuoySaveKeyPrefix + deterministicKey;
                            // The first check at 1.5 s or later reads the flag and may restore; it
                            // writes nothing, and from the next pass on changes are saved.
                            if (elapsedSinceLoad >= 1.5f && !restoredBuoyIdsThisLoad.Contains(instanceId))
                            {
                                // First check at least 1.5s after world load: attempt restore
                                restoredBuoyIdsThisLoad.Add(instanceId);
                                int savedVal = SaveManager.GetIntValue(saveKey, 0, false);
                                bool savedLit = savedVal == 1;
                                nonPedestalSavedStateCache[instanceId] = savedLit;

                                if (savedLit && !isLit)
                                {
                                    RestoreNonPedestalBuoyOnServer(kernal, buoyTransform, lightTransform, deterministicKey);
                                    // Re-read after restoring so this pass already counts the buoy
                                    // as lit.
                                    isLit = lightTransform != null && lightTransform.gameObject.activeInHierarchy;
                                }
                            }
                            else if (restoredBuoyIdsThisLoad.Contains(instanceId))
                            {
                                // Monitor state transitions and save changes
                                bool alreadySaved;
                                // Writes only on a change; lighting a loose buoy writes 1 once.
                                if (!nonPedestalSavedStateCache.TryGetValue(instanceId, out alreadySaved) || alreadySaved != isLit)
                                {
                                    nonPedestalSavedStateCache[instanceId] = isLit;
                                    SaveManager.SetIntValue(saveKey, isLit ? 1 : 0);
                                    Debug.Log($"[LanternPercent] Saved non-pedestal buoy '{deterministicKey}' lit state = {isLit}.");
                                }
                            }
                        }

                        if (isLit)
                        {
                            currentLit++;
                        }
                        else
                        {
                            // Lower scores win; a different seed multiplier than the color seed
                            // keeps the targeting order independent of the tint colors.
                            int priorityScore = DeterministicHash(deterministicKey, currentSessionSeed * 104729 + 31);
                            unlitBuoys.Add(new UnlitBuoyEntry
                            {
                                buoyTransform = buoyTransform,
                                lightTransform = lightTransform,
                                deterministicKey = deterministicKey,
                                priorityScore = priorityScore
                            });
                        }

                        // Apply random vibrant color sync only if session is ready
                        if (sessionSeedReady)
                        {
                            bool needsUpdate = false;
                            Color vibrantColor;
                            // The first sight of a buoy under the current seed generates and
                            // caches its color and forces a tint.
                            if (!buoyVibrantColors.TryGetValue(instanceId, out vibrantColor))
                            {
                                int colorSeed = DeterministicHash(deterministicKey, currentSessionSeed * 7919 + 17);
                                System.Random localRng = new System.Random(colorSeed);
                                vibrantColor = GenerateVibrantColor(localRng);
                                buoyVibrantColors[instanceId] = vibrantColor;
                                buoyLastLitState[instanceId] = isLit;
                                needsUpdate = true;
                            }
                            else
                            {
                                bool lastLit;
                                if (!buoyLastLitState.TryGetValue(instanceId, out lastLit) || lastLit != isLit)
                                {
                                    buoyLastLitState[instanceId] = isLit;
                                    needsUpdate = true;
                                }
                            }

                            // Tinting runs only on first sight or a lit-state change, not on every
                            // pass.
                            if (needsUpdate)
                            {
                                ApplyVibrantBuoyColor(kernal, buoyTransform, lightTransform, vibrantColor, isLit);
                            }
                        }
                    }
                }

                totalBuoys = currentTotal;
                litBuoys = currentLit;
                // Requires at least one buoy, so an empty scene never counts as a win.
                AllBuoysLit = (litBuoys == totalBuoys) && totalBuoys > 0;

                // Pick shared target unlit buoy (session-seed offset priority sorting)
                if (worldReadyTime > 0 && (Time.unscaledTime - worldReadyTime) >= 6.0f && sessionSeedReady)
                {
                    // Targeting starts 6 s after ready and only once a seed is in use; before that
                    // the previous target values stay as they are.
                    if (AllBuoysLit || unlitBuoys.Count == 0)
                    {
                        currentTrackedBuoy = null;
                        currentTrackedBuoyLight = null;
                        currentTrackedBuoyKey = null;
                        HasUnlitBuoy = false;
                    }
                    else
                    {
                        // Primary: priorityScore; deterministic tie-break: ordinal compare of stable key.
                        unlitBuoys.Sort((a, b) =>
                        {
                            // Ascending by score, ties broken by ordinal key comparison, so peers
                            // with the same seed and keys pick the same buoy whatever order
                            // FindObjectsOfType returns.
                            int cmp = a.priorityScore.CompareTo(b.priorityScore);
                            return cmp != 0 ? cmp : string.CompareOrdinal(a.deterministicKey, b.deterministicKey);
                        });

                        UnlitBuoyEntry best = unlitBuoys[0];
                        // Used only to decide whether to log; the target values are written every
                        // pass.
                        bool changed = currentTrackedBuoy != best.buoyTransform || currentTrackedBuoyKey != best.deterministicKey;

                        currentTrackedBuoy = best.buoyTransform;
                        currentTrackedBuoyLight = best.lightTransform;
                        currentTrackedBuoyKey = best.deterministicKey;
                        HasUnlitBuoy = true;

                        Vector3 pos = currentTrackedBuoy.position;
                        TargetUnlitBuoyXZ = new Vector2(pos.x, pos.z);

                        // Measured from the active compass, or from the Map Room spawn position
                        // when there is none.
                        Vector3 activeCompassPos = ActiveCompassTransform != null ? ActiveCompassTransform.position : MapRoomSpawnPos;
                        CalculateLineFromCompass(activeCompassPos);

                        if (changed)
                        {
                            Debug.Log($"[LanternPercent] Locked onto shared unlit buoy '{best.deterministicKey}' at (X: {pos.x:F1}, Z: {pos.z:F1}) " +
                                      $"[SessionSeed={currentSessionSeed}, Remaining={unlitBuoys.Count}, Line={CurrentLineLength:F1}m].");
                        }
                    }
                }

                // Example: 7 of 9 lit gives 77.8, rounded to 78.
                int percentage = (totalBuoys > 0) ? Mathf.RoundToInt(((float)litBuoys / totalBuoys) * 100f) : 0;

                if (AllBuoysLit)
                {
                    // Fireworks start once per win; the 64-color palette is regenerated here for
                    // the current seed.
                    if (!hasWon)
                    {
                        hasWon = true;
                        isFireworksActive = true;
                        fireworksEndTime = Time.unscaledTime + 20.0f;
                        // Pre-generate extensive victory text colors on completion
                        GenerateVictoryTextPalette(64, currentSessionSeed);
                    }

                    // Rebuilt on every pass while won; the palette already holds at least as many
                    // colors as the message's 48 characters, so no regeneration happens inside.
                    displayText = MakeVibrantVictoryText("Congratulations on Completing Lantern Percent!!!", currentSessionSeed);
                }
                else
                {
                    // Any unlit buoy re-arms the win and stops new explosions.
                    hasWon = false;
                    isFireworksActive = false;
                    
                    displayText = $"Lit Buoys: {litBuoys} / {totalBuoys}";
                    if (showPercentage)
                    {
                        displayText += $" ({percentage}%)";
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Error counting buoys: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps each non-space character in a rich-text color tag, taking palette colors in order;
        /// spaces use no color, so "ab c" takes three colors.
        /// </summary>
        private string MakeVibrantVictoryText(string input, int seed)
        {
            // A palette shorter than the input is rebuilt with 16 spare colors.
            if (victoryTextHexColors.Count < input.Length)
            {
                GenerateVictoryTextPalette(input.Length + 16, seed);
            }

            string output = "";
            int hexIndex = 0;
            foreach (char c in input)
            {
                if (c == ' ')
                {
                    output += c;
                    continue;
                }

                string hex = victoryTextHexColors[hexIndex];
                output += $"<color={hex}>{c}</color>";
                // Wraps to the start of the palette if the text has more letters than colors.
                hexIndex = (hexIndex + 1) % victoryTextHexColors.Count;
            }
            return output;
        }

        private void OnGUI()
        {
            // Nothing is drawn, sparks included, until at least one buoy has been counted.
            if (totalBuoys == 0) return;

            if (activeSparks.Count > 0)
            {
                Color savedGuiColor = GUI.color;
                foreach (Spark s in activeSparks)
                {
                    GUI.color = s.color;
                    GUI.DrawTexture(new Rect(s.position.x, s.position.y, 4f, 4f), Texture2D.whiteTexture);
                }
                GUI.color = savedGuiColor;
            }

            // Converts the 1-based index to 0-based after clamping, so a bad value cannot index
            // outside the array.
            int colorIndex = Mathf.Clamp(currentColorIndex, 1, HudCounterColors.Length) - 1;

            GUIStyle style = new GUIStyle();
            style.fontSize = currentFontSize;
            style.normal.textColor = HudCounterColors[colorIndex];
            style.alignment = TextAnchor.MiddleCenter;
            style.richText = true;

            GUIContent content = new GUIContent(displayText);
            Vector2 contentSize = style.CalcSize(content);

            // Example: text measuring 300 by 40 gives a 320 by 50 box starting 340 px from the
            // right edge and 20 px from the top.
            float boxWidth = contentSize.x + 20f;
            float boxHeight = contentSize.y + 10f;
            float boxX = Screen.width - boxWidth - 20f;
            float boxY = 20f;

            Rect boxRect = new Rect(boxX, boxY, boxWidth, boxHeight);

            Color originalColor = GUI.color;
            // A 60% opaque black rectangle behind the text; GUI.color is restored so the label
            // keeps its own color.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(boxRect, Texture2D.whiteTexture);
            GUI.color = originalColor;

            GUI.Label(boxRect, content, style);
        }

        /// <summary>
        /// Per-pass candidate for the compass target, sorted by priorityScore and then by
        /// deterministicKey.
        /// </summary>
        private struct UnlitBuoyEntry
        {
            public Transform buoyTransform;
            public Transform lightTransform;
            public string deterministicKey;
            public int priorityScore;
        }
    }
}
