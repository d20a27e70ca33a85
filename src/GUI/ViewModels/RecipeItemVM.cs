/*
 * Presents one CraftingRecipeData as an entry of the native weapon design selector list, with a
 * preview design built by CraftingPreviewHelper and the recipe name mirrored into the base Name.
 * It keeps the recipe object it was built from, so its Recipe does not follow later changes stored
 * in RecipeManager.
 */
using System;
using SmithMod.Data;
using SmithMod.Helpers;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Library;

namespace SmithMod.GUI.ViewModels
{
    public class RecipeItemVM : WeaponDesignSelectorVM
    {
        private readonly CraftingRecipeData _recipe;
        private string _recipeName;
        private string _templateId;
        private string _templateName;

        public CraftingRecipeData Recipe => _recipe;
        /// <summary>
        /// The new keyword hides the base Id: code holding the item as WeaponDesignSelectorVM sees
        /// the base value, while code typed as RecipeItemVM, like the mixin's selection and
        /// lookups, sees this RecipeId.
        /// </summary>
        public new string Id { get; set; }

        /// <summary>
        /// The recipe must not be null because its fields are read below; the preview passed to the
        /// base is null whenever CraftingPreviewHelper rejects the recipe.
        /// </summary>
        public RecipeItemVM(CraftingRecipeData recipe, Action<WeaponDesignSelectorVM> onSelect)
            : base(CraftingPreviewHelper.CreateSafeWeaponDesign(recipe), onSelect)
        {
            _recipe = recipe;
            // 使用自动生成的 RecipeId 而不是可能重复的 RecipeName
            Id = recipe.RecipeId;
            RecipeName = recipe.RecipeName;
            TemplateId = recipe.WeaponTemplateId;
            // TemplateName is given the template id, the same value as TemplateId.
            TemplateName = recipe.WeaponTemplateId;
        }

        [DataSourceProperty]
        public string RecipeName
        {
            get => _recipeName;
            set
            {
                // Name is assigned and notified alongside RecipeName only when the value changes.
                if (_recipeName != value)
                {
                    _recipeName = value;
                    // 同步设置父类的 Name 属性，否则原生列表不会显示
                    this.Name = value;
                    OnPropertyChanged(nameof(RecipeName));
                    OnPropertyChanged(nameof(Name)); // 通知UI `Name` 属性变化
                }
            }
        }

        [DataSourceProperty]
        public string TemplateId
        {
            get => _templateId;
            set { if (_templateId != value) { _templateId = value; OnPropertyChanged(nameof(TemplateId)); } }
        }

        [DataSourceProperty]
        public string TemplateName
        {
            get => _templateName;
            set { if (_templateName != value) { _templateName = value; OnPropertyChanged(nameof(TemplateName)); } }
        }
    }
}
