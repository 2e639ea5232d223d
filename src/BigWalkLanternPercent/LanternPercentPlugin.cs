/*
 * Binds three HUD settings in the config file's HUD section, registers two behaviour types with
 * the IL2CPP runtime, and attaches a TextBehaviour instance. SaveHudSettings writes new values
 * back to the shared static entries and to disk.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace BigWalkLanternPercent
{
    [BepInPlugin("com.jaltafen.bigwalk.BigWalkLanternPercent", "Lantern Percent", "1.0.4")]
    public class LanternPercentPlugin : BasePlugin
    {
        /// <summary>
        /// These stay null until Load runs; the null-forgiving initialisers only silence nullable
        /// warnings.
        /// </summary>
        internal static ConfigFile ModConfigFile = null!;
        internal static ConfigEntry<int> FontSizeEntry = null!;
        internal static ConfigEntry<int> ColorIndexEntry = null!;
        internal static ConfigEntry<bool> ShowPercentageEntry = null!;

        public override void Load()
        {
            ModConfigFile = Config;
            FontSizeEntry = ModConfigFile.Bind("HUD", "FontSize", 36, "Font size of the buoy counter in the top-right corner (adjust in-game with Alt + and Alt -).");
            ColorIndexEntry = ModConfigFile.Bind("HUD", "ColorIndex", 1, "Color of the buoy counter (1 to 8, cycle in-game with Ctrl + and Ctrl -): 1 = Orange, 2 = Yellow, 3 = Green, 4 = Cyan, 5 = Blue, 6 = Purple, 7 = Pink, 8 = Red.");
            ShowPercentageEntry = ModConfigFile.Bind("HUD", "ShowPercentage", false, "Whether to display the completion percentage next to the buoy count (toggle in-game with Shift + 5).");
            // Writes the bound entries so the file holds all three keys, with defaults where none
            // were stored.
            ModConfigFile.Save();

            Log.LogInfo("Lantern Percent Mod v1.0.26 has loaded!");
            // Both types must be registered before Unity can create them as components, so this
            // comes before AddComponent.
            ClassInjector.RegisterTypeInIl2Cpp<TextBehaviour>();
            ClassInjector.RegisterTypeInIl2Cpp<BuoyCompassBehaviour>();
            AddComponent<TextBehaviour>();
        }

        internal static void SaveHudSettings(int fontSize, int colorIndex, bool showPercentage)
        {
            try
            {
                // Each entry is checked because this may run before Load binds them.
                if (FontSizeEntry != null) FontSizeEntry.Value = fontSize;
                if (ColorIndexEntry != null) ColorIndexEntry.Value = colorIndex;
                if (ShowPercentageEntry != null) ShowPercentageEntry.Value = showPercentage;
                ModConfigFile?.Save();
            }
            catch (System.Exception ex)
            {
                // Failures are only logged, so a failed write never reaches the caller.
                UnityEngine.Debug.LogWarning("[LanternPercent] Failed to save HUD config: " + ex.Message);
            }
        }
    }
}
