// Stand-in for the game's own types (its Assembly-CSharp), which no registry serves: the members
// the plug-ins call, with the plain behaviour their names give. The example host builds the world
// from them.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PropKernal : MonoBehaviour { }

public class SaveIdentity : MonoBehaviour
{
    public string saveGuid;
}

public enum SavableSystem { Both, Neither }
public enum SaveablePropName { None, Compass }
public enum PropSaveType { SceneProp, SavablePropTypeId }

public struct PeckContext
{
    public int state;
}

public class TrackedPeckState : MonoBehaviour
{
    public SaveIdentity saveIdentity;
    public PeckContext currentPeckContext;
    public SavableSystem savableSystem = SavableSystem.Both;
    public ushort ticket;
    public void SetState(int state) => currentPeckContext.state = state;
}

public class PeckSwitch : MonoBehaviour
{
    public TrackedPeckState trackedStateSystem;
    public ushort ticket;
}

public class PropHome : MonoBehaviour
{
    public PlayerCharacter parentCharacter;
    public Prop parentProp;
    public ushort ticket;
}

public class Prop : MonoBehaviour
{
    public PropHome startHome, currentHome;
    public string savablePropGuid;
    public SaveablePropName saveablePropName;
    public PropSaveType propSaveType;
    public PeckSwitch useHeldSwitch, useHeldUpSwitch, onDropSwitch, onEjectSwitch, onUseAsKey, onPickUpSwitch;
    public bool pinned;

    public void ServerSetUnpinned() => pinned = false;

    /// <summary>The prop leaves its home and any parent.</summary>
    public void SetLoose()
    {
        currentHome = null;
        transform.SetParent(null);
    }
}

public class PlayerHeldInformation
{
    public enum HeldType { NOTHING, PROP }
    public NetworkIdentity identity;
    public HeldType heldType;
    public bool hasDropData;
    public int actionNumber;

    public PlayerHeldInformation(Prop prop)
    {
        identity = prop.GetComponent<NetworkIdentity>();
        heldType = HeldType.PROP;
    }
}

public class PlayerHands : MonoBehaviour
{
    public Prop heldProp;

    /// <summary>Lets go of the held prop.</summary>
    public void Drop(PlayerHeldInformation information)
    {
        if (heldProp != null && heldProp.transform.parent == transform) heldProp.transform.SetParent(null);
        heldProp = null;
    }
}

public class PlayerNetworking : MonoBehaviour
{
    public PlayerHeldInformation playerHeldInformation;
    public PlayerHeldInformation NetworkplayerHeldInformation { set => playerHeldInformation = value; }
}

public class PlayerCharacter : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new Il2CppSystem.Collections.Generic.List<PlayerCharacter>();
    public PlayerHands hands;
    public PlayerNetworking playerNetworking;
}

public class PropertyBlockHelper : MonoBehaviour
{
    public struct ColorSetting
    {
        public string property;
        public Color color;
    }

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ColorSetting> colorSettings;

    /// <summary>Writes each setting's colour into the property block of this object's renderer.</summary>
    public void Refresh()
    {
        Renderer renderer = GetComponent<Renderer>();
        if (renderer == null) return;
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        foreach (ColorSetting s in colorSettings) block.SetColor(s.property, s.color);
        renderer.SetPropertyBlock(block);
    }
}

public class InventorySpawn : MonoBehaviour
{
    private int handedOut;

    /// <summary>The next free place on this lost-and-found shelf, half a unit apart.</summary>
    public Vector3 GetNextSpawnPosition() => transform.position + new Vector3(0.5f * handedOut++, 0f, 0f);
}

public static class WorldManager
{
    public static bool isReadyForEffects;
}

/// <summary>The game's save: an in-memory store of integers that outlives a world reload.</summary>
public static class SaveManager
{
    public static readonly SortedDictionary<string, int> values = new SortedDictionary<string, int>();
    public static int GetIntValue(string key, int defaultValue, bool logMissing) => values.TryGetValue(key, out int v) ? v : defaultValue;
    public static void SetIntValue(string key, int value) => values[key] = value;
}
