/*
 * Keeps a compass prop pinned at a server-side anchor until a player comes near or carries it,
 * saves whether it is carried, and swaps its needle mesh for a copy that spins or points at an
 * unlit buoy. InitializeAnchor stores the root prop and anchor point. Start and TickCompass build
 * the replacement needle through SetupVisualsAndNeedle. TickCompass is a public method rather than
 * a Unity callback, so it runs only when other code calls it, and its timers and spin assume
 * repeated calls. The static Instance is shared with TeleportCompassTo, and the needle's target
 * and mode come from static TextBehaviour members.
 */
using BepInEx;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BigWalkLanternPercent
{
    public class BuoyCompassBehaviour : MonoBehaviour
    {
        private GameObject rootPropObject;
        private Prop compassProp;
        private Transform originalNeedle; // compass_needle mesh (hidden)
        private Transform customNeedle; // Child needle spawned to spin
        private Transform compassDialParent; // The compass_needle.parent transform to constrain rotation around
        /// <summary>
        /// Holds the most recent compass to run InitializeAnchor or Start, so only one compass is
        /// tracked and a second one replaces the first.
        /// </summary>
        public static BuoyCompassBehaviour Instance { get; private set; } = null;
        private Vector3 anchorPosition;
        private Vector3 needleRestLocalPos = Vector3.zero;
        private Vector3 needleRestLocalScale = Vector3.one;
        /// <summary>
        /// This default is used only when no child named compass_base is found; otherwise
        /// SetupVisualsAndNeedle replaces it with that child's local rotation.
        /// </summary>
        private Quaternion baseNeedleLocalRotation = Quaternion.Euler(270, 0, 0);
        private bool isAnchored = false;
        /// <summary>
        /// Starts false, so nothing is saved until carrying is first detected, and the initial
        /// not-carried state is never written.
        /// </summary>
        private bool lastSavedAttachmentState = false;
        private float attachmentCheckTimer = 0f;
        private float currentSpinAngle = 0f;
        private float spinSpeed = 720f; // 2 full rotations per second

        /// <summary>
        /// This pointer constructor lets the IL2CPP interop layer wrap a native instance of this
        /// component.
        /// </summary>
        public BuoyCompassBehaviour(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// Called after compass spawn to store references and begin anchoring.
        /// </summary>
        public void InitializeAnchor(GameObject rootObj, Vector3 targetPos, bool anchorUntilPlayerNear)
        {
            Instance = this;
            rootPropObject = rootObj;
            compassProp = rootObj != null ? rootObj.GetComponent<Prop>() : null;
            anchorPosition = targetPos;
            // Anchoring only applies on the server, so clients never force the position, and with
            // anchorUntilPlayerNear false the compass is free at once.
            isAnchored = anchorUntilPlayerNear && NetworkServer.active;
        }

        /// <summary>
        /// Server-side compass teleport. Releases compass from any player hands and forces
        /// it to the target position.
        ///
        /// A prop held by a player follows that player, so before forcing its position we:
        /// (1) drop it from any player's hands first (hands.Drop / clear playerHeldInformation),
        /// (2) unpin/release it (ServerSetUnpinned / SetLoose),
        /// (3) then set the anchor and force the compass to the target position.
        /// </summary>
        public static void TeleportCompassTo(Vector3 targetPos, bool anchorUntilPlayerNear)
        {
            // Does nothing on clients or before any compass has registered itself.
            if (Instance == null || !NetworkServer.active)
                return;

            if (Instance.compassProp != null)
            {
                ReleaseFromAnyPlayerHands(Instance.compassProp);
                // The empty catch lets a failed unpin still be followed by SetLoose and the forced
                // move.
                try { Instance.compassProp.ServerSetUnpinned(); } catch { }
                Instance.compassProp.SetLoose();
            }

            Instance.anchorPosition = targetPos;
            // With anchorUntilPlayerNear false the compass is moved once and then left free.
            Instance.isAnchored = anchorUntilPlayerNear;
            Instance.ForcePosition(targetPos);
        }

        /// <summary>
        /// Drops the compass out of any player's hands and clears any player's networked
        /// held information that still refers to it. Server-side only.
        /// </summary>
        private static void ReleaseFromAnyPlayerHands(Prop prop)
        {
            // The outer catch covers the player list lookup, and the inner per-player catch stops
            // one failing player from skipping the rest.
            try
            {
                Il2CppSystem.Collections.Generic.List<PlayerCharacter> players = PlayerCharacter.allPlayerCharacters;
                if (players == null || prop == null) return;
                NetworkIdentity propIdentity = prop.GetComponent<NetworkIdentity>();

                Il2CppSystem.Collections.Generic.List<PlayerCharacter>.Enumerator enumerator = players.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    PlayerCharacter pc = enumerator.Current;
                    if (pc == null) continue;
                    try
                    {
                        if (pc.hands != null && pc.hands.heldProp == prop)
                        {
                            // A failed Drop is ignored, so the networked held information below is
                            // still cleared.
                            try { pc.hands.Drop(new PlayerHeldInformation(prop)); } catch { }
                        }

                        PlayerNetworking net = pc.playerNetworking;
                        if (net != null && propIdentity != null)
                        {
                            PlayerHeldInformation heldInfo = net.playerHeldInformation;
                            if (heldInfo != null && heldInfo.identity == propIdentity)
                            {
                                heldInfo.identity = null;
                                heldInfo.heldType = PlayerHeldInformation.HeldType.NOTHING;
                                heldInfo.hasDropData = false;
                                // The cleared object is assigned back through the Network-prefixed
                                // property, the setter Mirror generates for a SyncVar, which is
                                // how the change reaches clients.
                                heldInfo.actionNumber++;
                                net.NetworkplayerHeldInformation = heldInfo;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the root object, this object and every child Rigidbody, including inactive ones.
        /// It also zeroes their velocities so physics does not carry the compass off the anchor on
        /// the next step.
        /// </summary>
        private void ForcePosition(Vector3 pos)
        {
            if (!NetworkServer.active)
                return;

            if (rootPropObject != null)
            {
                rootPropObject.transform.position = pos;
                rootPropObject.transform.rotation = Quaternion.identity;
            }
            transform.position = pos;
            transform.rotation = Quaternion.identity;

            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb != null)
                {
                    rb.position = pos;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Uses a strict less-than, so with radius 15 a player at 14.9 counts and one at exactly 15
        /// does not.
        /// </summary>
        private static bool IsAnyPlayerNear(Vector3 pos, float radius)
        {
            Il2CppSystem.Collections.Generic.List<PlayerCharacter> players = PlayerCharacter.allPlayerCharacters;
            if (players != null)
            {
                Il2CppSystem.Collections.Generic.List<PlayerCharacter>.Enumerator enumerator = players.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    PlayerCharacter pc = enumerator.Current;
                    if (pc == null) continue;
                    if (Vector3.Distance(pc.transform.position, pos) < radius)
                        return true;
                }
            }

            // The main camera also counts, which still detects a nearby viewer when the player
            // list is null or has no one close.
            if (Camera.main != null && Vector3.Distance(Camera.main.transform.position, pos) < radius)
                return true;
            return false;
        }

        void Start()
        {
            // Sets Instance again so the compass is registered even if InitializeAnchor was never
            // called.
            Instance = this;
            SetupVisualsAndNeedle();
        }

        private void SetupVisualsAndNeedle()
        {
            try
            {
                Transform baseT = null;
                // Falls back to this object's own hierarchy when no root prop was supplied.
                Transform root = rootPropObject != null ? rootPropObject.transform : transform;
                // If several children share one of these names, the last one visited wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "compass_base") baseT = t;
                    if (t.name == "compass_needle") originalNeedle = t;
                    // Finding an existing CustomBuoyNeedle stops repeated calls from TickCompass
                    // from spawning duplicates.
                    if (t.name == "CustomBuoyNeedle") customNeedle = t;
                }

                // Make the compass base glow purple!
                if (baseT != null)
                {
                    baseNeedleLocalRotation = baseT.localRotation;

                    MeshRenderer baseR = baseT.GetComponent<MeshRenderer>();
                    if (baseR != null)
                    {
                        // A property block tints this renderer without changing the shared
                        // material. Each of the three colour names is set so the tint reaches
                        // whichever one the shader reads.
                        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                        baseR.GetPropertyBlock(mpb);
                        Color purpleGlow = new Color(0.85f, 0.55f, 1.0f);
                        mpb.SetColor("_TintColor", purpleGlow);
                        mpb.SetColor("_Color", purpleGlow);
                        mpb.SetColor("_BaseColor", purpleGlow);
                        baseR.SetPropertyBlock(mpb);
                    }
                }

                // Spawn clean custom child needle
                if (originalNeedle != null && customNeedle == null)
                {
                    // TickCompass needs both this parent and customNeedle, and it keeps retrying
                    // setup while either is missing.
                    compassDialParent = originalNeedle.parent;
                    TextBehaviour.ActiveCompassTransform = compassDialParent;

                    needleRestLocalPos = originalNeedle.localPosition;
                    needleRestLocalScale = originalNeedle.localScale;

                    GameObject needleGO = new GameObject("CustomBuoyNeedle");
                    // Passing false keeps the local values, so the copy takes the original
                    // needle's rest position and scale under the same parent.
                    needleGO.transform.SetParent(compassDialParent, false);
                    needleGO.transform.localPosition = needleRestLocalPos;
                    needleGO.transform.localRotation = baseNeedleLocalRotation;
                    needleGO.transform.localScale = needleRestLocalScale;
                    customNeedle = needleGO.transform;

                    MeshFilter origMF = originalNeedle.GetComponent<MeshFilter>();
                    MeshRenderer origMR = originalNeedle.GetComponent<MeshRenderer>();

                    if (origMF != null && origMR != null)
                    {
                        // The mesh and materials are shared by reference, and the original's
                        // property block is copied so the new needle renders the same.
                        Mesh meshRef = origMF.sharedMesh;
                        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> mats = origMR.sharedMaterials;
                        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                        origMR.GetPropertyBlock(mpb);

                        MeshFilter newMF = needleGO.AddComponent<MeshFilter>();
                        newMF.sharedMesh = meshRef;

                        MeshRenderer newMR = needleGO.AddComponent<MeshRenderer>();
                        newMR.sharedMaterials = mats;
                        newMR.SetPropertyBlock(mpb);

                        // The original is hidden three ways: its mesh is removed, its renderer is
                        // disabled and rendering is forced off.
                        origMF.sharedMesh = null; // Kill original dial rendering
                        origMR.enabled = false;
                        origMR.forceRenderingOff = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the next TickCompass call tries setup again while the
                // needle or dial parent is missing.
                UnityEngine.Debug.LogWarning("[LanternPercent] SetupVisualsAndNeedle warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on every TickCompass call, so any renderer under the dial other than the base and
        /// the custom needle is hidden again if it appears or is re-enabled.
        /// </summary>
        private void HideAllOtherNeedleRenderers()
        {
            if (compassDialParent == null) return;
            foreach (Renderer r in compassDialParent.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.gameObject.name;
                if (n != "compass_base" && n != "CustomBuoyNeedle")
                {
                    r.enabled = false;
                    r.forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// Checks in order whether the prop's home is a character, whether its home is a backpack,
        /// holster or gourd carton prop, whether any player holds it, and whether any ancestor's
        /// name suggests a player or their gear. Any exception yields false.
        /// </summary>
        private bool IsAttachedToPlayerOrGear()
        {
            try
            {
                if (compassProp == null && rootPropObject != null)
                {
                    compassProp = rootPropObject.GetComponent<Prop>();
                }

                if (compassProp != null && compassProp.currentHome != null)
                {
                    PropHome home = compassProp.currentHome;
                    if (home.parentCharacter != null)
                        return true;

                    if (home.parentProp != null)
                    {
                        string pName = home.parentProp.gameObject.name;
                        // These are ordinal, case-sensitive prefix tests, so a name like
                        // BackpackProp(Clone) still matches.
                        if (pName.StartsWith("BackpackProp", StringComparison.Ordinal) ||
                            pName.StartsWith("HolsterProp", StringComparison.Ordinal) ||
                            pName.StartsWith("GourdCartonProp", StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }

                Il2CppSystem.Collections.Generic.List<PlayerCharacter> players = PlayerCharacter.allPlayerCharacters;
                if (players != null && compassProp != null)
                {
                    Il2CppSystem.Collections.Generic.List<PlayerCharacter>.Enumerator enumerator = players.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        PlayerCharacter pc = enumerator.Current;
                        if (pc == null) continue;
                        if (pc.hands != null && pc.hands.heldProp == compassProp)
                            return true;
                    }
                }

                Transform parent = transform.parent;
                while (parent != null)
                {
                    string pName = parent.name;
                    // These are case-insensitive substring tests on every ancestor up to the scene
                    // root.
                    if (pName.IndexOf("PlayerCharacter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        pName.IndexOf("grasperHand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        pName.IndexOf("Backpack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        pName.IndexOf("Holster", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    parent = parent.parent;
                }
            }
            catch { }
            return false;
        }

        public void TickCompass()
        {
            // Setup is retried lazily here because the needle may not exist yet when Start runs.
            if (customNeedle == null || compassDialParent == null)
            {
                SetupVisualsAndNeedle();
                if (customNeedle == null || compassDialParent == null)
                    return;
            }

            HideAllOtherNeedleRenderers();
            // Republished each tick so TextBehaviour always reads this compass's dial.
            TextBehaviour.ActiveCompassTransform = compassDialParent;

            try
            {
                if (NetworkServer.active)
                {
                    // (A) Pin to anchor until a player gets close.
                    if (isAnchored)
                    {
                        // Once released, the compass is never re-anchored here; only
                        // TeleportCompassTo can set isAnchored again.
                        if (IsAttachedToPlayerOrGear() || IsAnyPlayerNear(anchorPosition, 15f))
                        {
                            isAnchored = false;
                        }
                        else
                        {
                            ForcePosition(anchorPosition);
                        }
                    }

                    // (B) Every half second, check whether the compass is carried and save
                    //     the state when it changes:
                    //       1 = somebody is carrying the compass (held, or parented to a
                    //           player / their backpack / their holster)
                    //       0 = not carried
                    if (WorldManager.isReadyForEffects)
                    {
                        // Unscaled time keeps the check running even when Time.timeScale is zero.
                        attachmentCheckTimer += UnityEngine.Time.unscaledDeltaTime;
                        if (attachmentCheckTimer >= 0.5f)
                        {
                            // Resetting to zero drops the leftover time: 0.48 plus a 0.05 frame
                            // gives 0.53, a check runs, and counting restarts from 0 rather than
                            // 0.03.
                            attachmentCheckTimer = 0f;
                            bool isAttached = IsAttachedToPlayerOrGear();
                            if (isAttached != lastSavedAttachmentState)
                            {
                                lastSavedAttachmentState = isAttached;
                                // Writes only when the state changes, storing 1 for carried and 0
                                // for not carried.
                                SaveManager.SetIntValue(
                                    TextBehaviour.LostAndFoundSaveKey,
                                    isAttached ? 1 : 0);
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                // Restoring the rest position and scale each tick keeps the needle at its original
                // pose whatever else moved it.
                customNeedle.localPosition = needleRestLocalPos;
                customNeedle.localScale = needleRestLocalScale;

                if (TextBehaviour.AllBuoysLit)
                {
                    // The angle wraps at 360: at 350 degrees with a 0.02 s frame it becomes 364.4,
                    // which is 4.4 after the modulo.
                    currentSpinAngle = (currentSpinAngle + spinSpeed * UnityEngine.Time.unscaledDeltaTime) % 360f;
                    // The yaw is applied about the dial's local Y axis on top of the base
                    // rotation, so the needle keeps its resting tilt while it turns.
                    customNeedle.localRotation = Quaternion.Euler(0, currentSpinAngle, 0) * baseNeedleLocalRotation;
                }
                else if (TextBehaviour.HasUnlitBuoy)
                {
                    Vector3 compassPos = compassDialParent.position;
                    // This is called with the dial position before TargetUnlitBuoyXZ is read
                    // below.
                    TextBehaviour.CalculateLineFromCompass(compassPos);

                    float dx = TextBehaviour.TargetUnlitBuoyXZ.x - compassPos.x;
                    // TargetUnlitBuoyXZ is a 2D vector whose y component holds the world z
                    // coordinate.
                    float dz = TextBehaviour.TargetUnlitBuoyXZ.y - compassPos.z;
                    Vector3 dirWorld = new Vector3(dx, 0f, dz);

                    // Below a horizontal distance of 0.01, where the direction is undefined, the
                    // needle keeps its previous rotation. It also keeps it when no buoy mode
                    // applies.
                    if (dirWorld.sqrMagnitude > 0.0001f)
                    {
                        Vector3 dirLocal = compassDialParent.InverseTransformDirection(dirWorld);
                        // Atan2(x, z) measures the angle from local +Z toward +X, so a local
                        // direction of (1, 0, 0) gives 90 degrees before the mesh offset is added.
                        float angle = (Mathf.Atan2(dirLocal.x, dirLocal.z) * Mathf.Rad2Deg) + TextBehaviour.NeedleMeshAngleOffset;
                        customNeedle.localRotation = Quaternion.Euler(0, angle, 0) * baseNeedleLocalRotation;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[LanternPercent] Needle rotation error: " + ex.Message);
            }
        }
    }
}
