// Stand-in for the game's crafting data: the templates and pieces that the game registers as it loads.
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using static TaleWorlds.Core.CraftingPiece.PieceTypes;

/// <summary>
/// Registers two crafting templates and their pieces with the shared object manager, so lookups by
/// type and id find them.
/// </summary>
public static class CraftingData
{
    public static void Register()
    {
        var objects = MBObjectManager.Instance;
        // Registers each piece under CraftingPiece and returns it, so templates hold the same
        // instances those lookups return.
        CraftingPiece Piece(string id, CraftingPiece.PieceTypes type) => objects.RegisterObject(new CraftingPiece(id, type));
        objects.RegisterObject(new CraftingTemplate("OneHandedSword",
            Piece("empire_blade_1", Blade), Piece("empire_blade_2", Blade), Piece("empire_guard_1", Guard), Piece("empire_guard_2", Guard),
            Piece("empire_grip_1", Handle), Piece("empire_grip_2", Handle), Piece("empire_pommel_1", Pommel), Piece("empire_pommel_2", Pommel)));
        // Only Blade and Handle pieces, so Guard and Pommel are unusable here.
        objects.RegisterObject(new CraftingTemplate("TwoHandedPolearm", Piece("spear_blade_1", Blade), Piece("spear_handle_1", Handle)));
    }
}
