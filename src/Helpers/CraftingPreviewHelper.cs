/*
 * Builds a WeaponDesign preview from a saved recipe, resolving the template and each piece id
 * through MBObjectManager. Slots the template cannot use are skipped, unknown pieces are skipped
 * with a warning, and scales are clamped to 50..150. Null is returned instead of a partial design
 * when the recipe, its template or a part the template needs is missing.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using SmithMod.Data;

namespace SmithMod.Helpers
{
    public static class CraftingPreviewHelper
    {
        public static WeaponDesign CreateSafeWeaponDesign(CraftingRecipeData recipe)
        {
            // A null recipe, a missing template id or an empty Pieces list gives no preview and
            // shows no message.
            if (recipe == null || string.IsNullOrEmpty(recipe.WeaponTemplateId)) return null;
            if (recipe.Pieces == null || recipe.Pieces.Count == 0) return null;

            // 锚定引擎模板
            var targetTemplate = MBObjectManager.Instance.GetObject<CraftingTemplate>(recipe.WeaponTemplateId);
            if (targetTemplate == null)
            {
                InformationManager.DisplayMessage(new InformationMessage("武器模板不存在：" + recipe.WeaponTemplateId, Colors.Red));
                return null;
            }

            // 每种部件类型一个槽位
            int maxSlots = 4;
            // Each element is placed at the index equal to its piece type's integer value, not at
            // its position in Pieces.
            var slotArray = new WeaponDesignElement[maxSlots];
            int matched = 0;

            // 步骤1：按配方数据逐槽映射并校验有效性
            foreach (var slotData in recipe.Pieces)
            {
                CraftingPiece.PieceTypes pieceType = (CraftingPiece.PieceTypes)slotData.PieceType;
                
                // 往武器写部件前：先检查当前武器支不支持这个部件槽
                if (!targetTemplate.IsPieceTypeUsable(pieceType))
                {
                    continue; // 跳过不兼容的槽位，绝不强塞导致错乱
                }

                CraftingPiece realPiece = MBObjectManager.Instance.GetObject<CraftingPiece>(slotData.PieceId);
                if (realPiece == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage("部件失效已跳过：" + slotData.PieceId, Colors.Yellow));
                    continue;
                }

                int safeScale = slotData.Scale < 50 ? 50 : (slotData.Scale > 150 ? 150 : slotData.Scale);
                // A second slot of the same type overwrites the first, yet both add to matched.
                slotArray[(int)pieceType] = WeaponDesignElement.CreateUsablePiece(realPiece, safeScale);
                matched++;
            }

            // 步骤2：必填槽位校验（只检测当前武器支持的部件）
            foreach (CraftingPiece.PieceTypes pieceType in Enum.GetValues(typeof(CraftingPiece.PieceTypes)))
            {
                // 只检测 当前武器必须支持 的槽位，如果武器不支持，就算为null也是合法的！
                if (targetTemplate.IsPieceTypeUsable(pieceType) && slotArray[(int)pieceType] == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage($"配方缺少必填部件：{pieceType}", Colors.Red));
                    return null;
                }
            }

            // 步骤3：最终合规性打磨
            if (matched == 0) return null;

            // An empty WeaponName falls back to RecipeName, and RecipeId is passed as the design's
            // last argument.
            string finalWeaponName = string.IsNullOrEmpty(recipe.WeaponName) ? recipe.RecipeName : recipe.WeaponName;
            return new WeaponDesign(
                targetTemplate,
                new TextObject(finalWeaponName),
                slotArray,
                recipe.RecipeId
            );
        }
    }
}
