using UnityEngine;

namespace StabbyMcStabface.Patches;

// With a building tool out, vanilla routes the Use key to placement: doors
// and chests cannot be opened. Pressing Use anyway, while no piece selector
// is open, asks the game which interactable is aimed at.

internal static class BuildUse
{
    internal static void Tick(Player player)
    {
        // Keyboard only; with a gamepad active, Use keeps its vanilla routing.
        if (!StabbyConfig.UseWhileBuilding.Value || player.GetDoodadController() != null || ZInput.IsGamepadActive()) return;
        if (Hud.InRadial() || Hud.IsPieceSelectionVisible()) return;

        bool pressed = ZInput.GetButtonDown("Use");
        if (!pressed && !ZInput.GetButton("Use")) return;

        Refs.FindHoverObject(player, out GameObject hover, out Character hoverCharacter);
        if (!hover || hover.GetComponentInParent<Interactable>() == null) return;

        // A held Use is passed on as a hold, and a held AltPlace as the alternate use.
        Refs.Interact(player, hover, !pressed, ZInput.GetButton("AltPlace"));
    }
}
