// Stand-in for the Adventure Backpacks mod (vapok.mods.adventurebackpacks, version 2.4.8): its
// plug-in, its settings (ConfigRegistry) and its inventory-window check (InventoryGuiPatches) that
// opens the player's backpack when its key goes down, beside the inventory or, in Outward mode, on
// its own. The check runs each frame while the game's inventory window exists.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using AdventureBackpacks.Configuration;
using AdventureBackpacks.Patches;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "Adventure Backpacks", "2.4.8")]
    public sealed class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigRegistry.HotKeyOpen = Config.Bind("Backpack", "HotKeyOpen", new KeyboardShortcut(KeyCode.I), "Key that opens the backpack.");
            ConfigRegistry.OutwardMode = Config.Bind("Backpack", "OutwardMode", false, "The key opens the backpack on its own, without the inventory.");
            InventoryGuiPatches.Close();
        }

        private void Update()
        {
            if (Player.m_localPlayer && InventoryGui.instance) InventoryGuiPatches.DetectInputToShow(Player.m_localPlayer, InventoryGui.instance);
        }

        private void OnDestroy() => InventoryGuiPatches.Close();
    }
}

namespace AdventureBackpacks.Configuration
{
    public static class ConfigRegistry
    {
        public static ConfigEntry<KeyboardShortcut> HotKeyOpen;
        public static ConfigEntry<bool> OutwardMode;
    }
}

namespace AdventureBackpacks.Patches
{
    public static class InventoryGuiPatches
    {
        /// <summary>The player whose backpack is open, or null; and whether it opened on its own.</summary>
        public static Player OpenedBy { get; private set; }
        public static bool OpenedOutward { get; private set; }

        public static bool DetectInputToShow(Player player, InventoryGui gui)
        {
            if (!player || !gui || !ConfigRegistry.HotKeyOpen.Value.IsDown()) return false;
            return ShowBackpack(player, true, ConfigRegistry.OutwardMode.Value);
        }

        private static bool ShowBackpack(Player player, bool open, bool outward)
        {
            if (!open) return false;
            OpenedBy = player;
            OpenedOutward = outward;
            return true;
        }

        internal static void Close()
        {
            OpenedBy = null;
            OpenedOutward = false;
        }
    }
}
