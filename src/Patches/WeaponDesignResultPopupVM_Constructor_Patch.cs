/*
 * Harmony postfix on the constructor of the crafting result popup. It swaps the displayed item
 * name for the name of the currently loaded recipe. When the crafting behaviour reports an item
 * modifier, the modifier's wording is kept around the recipe name; otherwise the bare name is
 * used.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CraftingSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using SmithMod.GUI.Mixins;

namespace SmithMod.Patches
{
    /// <summary>
    /// The type list must match the constructor's parameters exactly, or Harmony finds no
    /// constructor to patch.
    /// </summary>
    [HarmonyPatch(typeof(WeaponDesignResultPopupVM))]
    [HarmonyPatch(MethodType.Constructor)]
    [HarmonyPatch(new Type[] {
        typeof(ItemObject),
        typeof(TextObject),
        typeof(Action),
        typeof(Crafting),
        typeof(CraftingOrder),
        typeof(ItemCollectionElementViewModel),
        typeof(MBBindingList<ItemFlagVM>),
        typeof(Func<CraftingSecondaryUsageItemVM, MBBindingList<WeaponDesignResultPropertyItemVM>>),
        typeof(Action<CraftingSecondaryUsageItemVM>)
    })]
    internal static class WeaponDesignResultPopupVM_Constructor_Patch
    {
        private static void Postfix(WeaponDesignResultPopupVM __instance)
        {
            // With no recipe name set, the game's own generated name is left as it is.
            if (string.IsNullOrEmpty(WeaponDesignVMMixin.CurrentLoadedRecipeName)) return;
            try
            {
                // _craftingBehavior is private, so it is read by reflection. If the field is
                // missing or holds another type, the plain recipe name is used.
                FieldInfo craftingBehaviorField = typeof(WeaponDesignResultPopupVM).GetField("_craftingBehavior", BindingFlags.Instance | BindingFlags.NonPublic);
                ICraftingCampaignBehavior craftingBehavior = craftingBehaviorField?.GetValue(__instance) as ICraftingCampaignBehavior;
                if (craftingBehavior == null)
                {
                    __instance.ItemName = WeaponDesignVMMixin.CurrentLoadedRecipeName;
                    return;
                }

                ItemModifier currentItemModifier = craftingBehavior.GetCurrentItemModifier();
                if (currentItemModifier != null)
                {
                    // ITEMNAME is set on a copy, not on the modifier's own text, so the result
                    // joins the modifier wording with the recipe name.
                    TextObject textObject = currentItemModifier.Name.CopyTextObject();
                    textObject.SetTextVariable("ITEMNAME", WeaponDesignVMMixin.CurrentLoadedRecipeName);
                    __instance.ItemName = textObject.ToString().Trim();
                    return;
                }

                __instance.ItemName = WeaponDesignVMMixin.CurrentLoadedRecipeName.Trim();
            }
            catch (Exception ex)
            {
                // Any failure only shows a warning; ItemName keeps whatever value it already had.
                InformationManager.DisplayMessage(new InformationMessage("名称替换异常：" + ex.Message, Colors.Yellow));
            }
        }
    }
}
