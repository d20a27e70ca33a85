/*
 * Holds one saved smithing recipe in two layouts: the older flat Blade/Guard/Handle/Pommel id and
 * size fields, and the Pieces list of typed slots. MigrateV1ToV2 copies the flat fields into
 * Pieces once and stamps SchemaVersion 2. GetPieceId and GetPieceScale read only Pieces, so a v1
 * recipe must be migrated before those lookups see its parts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using TaleWorlds.Core;

namespace SmithMod.Data
{
    [Serializable]
    [XmlRoot("CraftingRecipe")]
    public class CraftingRecipeData
    {
        // 数据格式版本：旧版 v1 文件没有此字段，故缺省为 1；新建配方显式写 2
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// RecipeItemVM uses this as the list item Id, and deletion, renaming and export in the
        /// mixin look recipes up by it.
        /// </summary>
        public string RecipeId { get; set; }
        public string RecipeName { get; set; }
        public string WeaponTemplateId { get; set; }
        public string WeaponName { get; set; }

        /// <summary>
        /// Flat v1 part fields; only MigrateV1ToV2 reads them, and the v2 save path in the mixin
        /// leaves them empty.
        /// </summary>
        public string BladePieceId { get; set; }
        public string GuardPieceId { get; set; }
        public string HandlePieceId { get; set; }
        public string PommelPieceId { get; set; }

        public int BladeSize { get; set; }
        public int GuardSize { get; set; }
        public int HandleSize { get; set; }
        public int PommelSize { get; set; }
        public long CreateTimestamp { get; set; }

        /// <summary>
        /// The v2 part list; every reader in this document takes a part from here, not from the
        /// flat fields.
        /// </summary>
        public List<CraftingPieceSlotData> Pieces { get; set; } = new List<CraftingPieceSlotData>();

        public void MigrateV1ToV2()
        {
            // The version check makes the migration run once; without it a second call would
            // append the four slots again.
            if (SchemaVersion >= 2) return;

            // A null list is replaced so AddSlotIfValid can append to it.
            if (Pieces == null) Pieces = new List<CraftingPieceSlotData>();

            // Slots are appended after any existing entries, in Blade, Guard, Handle, Pommel
            // order, and sizes are copied unchanged; e.g. BladePieceId "b1", BladeSize 10 and an
            // empty GuardPieceId give one slot {Blade, b1, 10}.
            AddSlotIfValid(CraftingPiece.PieceTypes.Blade, BladePieceId, BladeSize);
            AddSlotIfValid(CraftingPiece.PieceTypes.Guard, GuardPieceId, GuardSize);
            AddSlotIfValid(CraftingPiece.PieceTypes.Handle, HandlePieceId, HandleSize);
            AddSlotIfValid(CraftingPiece.PieceTypes.Pommel, PommelPieceId, PommelSize);

            SchemaVersion = 2; // 迁移完成标记v2格式
        }

        /// <summary>
        /// Returns the id of the first slot whose integer type matches, so a duplicate later slot
        /// of the same type is never seen; null when Pieces is null or has no such slot.
        /// </summary>
        public string GetPieceId(CraftingPiece.PieceTypes type)
        {
            if (Pieces == null) return null;
            foreach (var s in Pieces)
            {
                if (s.PieceType == (int)type) return s.PieceId;
            }
            return null;
        }

        /// <summary>
        /// Same first-match search as GetPieceId, but a missing list or slot yields 100 rather than
        /// null.
        /// </summary>
        public int GetPieceScale(CraftingPiece.PieceTypes type)
        {
            if (Pieces == null) return 100;
            foreach (var s in Pieces)
            {
                if (s.PieceType == (int)type) return s.Scale;
            }
            return 100;
        }

        private void AddSlotIfValid(CraftingPiece.PieceTypes type, string pieceId, int scale)
        {
            // Null or empty ids are skipped, so a v1 recipe without a pommel ends with no Pommel
            // slot.
            if (!string.IsNullOrEmpty(pieceId))
            {
                Pieces.Add(new CraftingPieceSlotData
                {
                    PieceType = (int)type,
                    PieceId = pieceId,
                    Scale = scale
                });
            }
        }
    }
}
