/*
 * One saved part slot: piece type as integer, piece id and scale.
 */
using System;

namespace SmithMod.Data
{
    [Serializable]
    public class CraftingPieceSlotData
    {
        public int PieceType { get; set; }
        public string PieceId { get; set; }
        public int Scale { get; set; }
    }
}
