/*
 * Adds a recipe panel to the native weapon design screen for saving, listing, loading, deleting,
 * renaming, exporting and importing recipes kept by RecipeManager. Saving reads the screen's
 * private crafting state and part selections by reflection into a CraftingRecipeData; loading
 * resolves the stored ids through MBObjectManager and passes them to the private SetDesignManually
 * method. The panel list is rebuilt from RecipeManager.LoadedRecipes, filtered to the current
 * template, when the panel opens, the screen refreshes with it open, or a save, delete, rename or
 * import changes the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.ViewModels;
using SmithMod.Data;
using SmithMod.GUI.ViewModels;
using SmithMod.Managers;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace SmithMod.GUI.Mixins
{
    /// <summary>
    /// The attribute names RefreshValues, so OnRefresh below runs whenever the native view model
    /// refreshes; the load path closes the panel before calling RefreshValues for that reason.
    /// </summary>
    [ViewModelMixin(nameof(WeaponDesignVM.RefreshValues))]
    public class WeaponDesignVMMixin : BaseViewModelMixin<WeaponDesignVM>
    {
        /// <summary>
        /// Backing field for IsRecipePanelOpen; OnRefresh and the save path reload the list only
        /// while it is true.
        /// </summary>
        private bool _isRecipePanelOpen;

        /// <summary>
        /// Static, so it is shared by every mixin instance; set only after a successful load and
        /// reset to null in OnFinalize.
        /// </summary>
        public static string CurrentLoadedRecipeName { get; internal set; } = null;
        
        private RecipeItemVM _selectedRecipe;
        /// <summary>
        /// One list instance lives for the mixin's lifetime: LoadRecipeList clears and refills it
        /// in place instead of assigning a new list.
        /// </summary>
        private MBBindingList<RecipeItemVM> _recipeList;

        /// <summary>
        /// Selection callback handed to each RecipeItemVM; item.Id here is RecipeItemVM's own Id,
        /// the RecipeId, so every entry sharing that id is marked selected.
        /// </summary>
        private void OnRecipeItemSelected(WeaponDesignSelectorVM selector)
        {
            if (!(selector is RecipeItemVM item)) return;
            foreach (var r in _recipeList)
            {
                r.IsSelected = r.Id == item.Id;
            }
            SelectedRecipe = item;
        }
        private string GetCurrentTemplateId()
        {
            // A null result makes LoadRecipeList show recipes of every template.
            if (ViewModel == null) return null;
            // 直接调用 Native 公开属性
            return ViewModel.CurrentCraftedWeaponTemplateId;
        }
        public WeaponDesignVMMixin(WeaponDesignVM vm) : base(vm)
        {
            // Created here so bindings and LoadRecipeList never meet a null list before the panel
            // first opens.
            _recipeList = new MBBindingList<RecipeItemVM>();
        }

        [DataSourceProperty]
        public bool IsRecipePanelOpen
        {
            get => _isRecipePanelOpen;
            set
            {
                // Only a real change notifies, and only the change to open reloads the list;
                // closing keeps the old entries.
                if (_isRecipePanelOpen != value)
                {
                    _isRecipePanelOpen = value;
                    OnPropertyChanged(nameof(IsRecipePanelOpen));
                    if (value)
                    {
                        LoadRecipeList();
                    }
                }
            }
        }

        [DataSourceMethod]
        public void ExecuteOpenRecipePopup()
        {
            // Toggles the panel, so the same button both opens and closes it.
            IsRecipePanelOpen = !IsRecipePanelOpen;
        }

        [DataSourceMethod]
        public void ExecuteCloseRecipePopup()
        {
            IsRecipePanelOpen = false;
        }

        [DataSourceProperty]
        public MBBindingList<RecipeItemVM> RecipeList
        {
            get => _recipeList;
            set { if (_recipeList != value) { _recipeList = value; OnPropertyChanged(nameof(RecipeList)); } }
        }

        [DataSourceProperty]
        public RecipeItemVM SelectedRecipe
        {
            get => _selectedRecipe;
            set
            {
                // Reference comparison; LoadRecipeList builds new item objects, so selecting the
                // same recipe after a reload still counts as a change.
                if (_selectedRecipe != value)
                {
                    _selectedRecipe = value;
                    OnPropertyChanged(nameof(SelectedRecipe));
                    // 强制同步刷新依赖项的绑定状态
                    OnPropertyChanged(nameof(CanLoadRecipe));
                    OnPropertyChanged(nameof(CanDeleteRecipe));
                    OnPropertyChanged(nameof(HasSelectedRecipe));
                }
            }
        }

        /// <summary>
        /// HasSelectedRecipe, CanLoadRecipe and CanDeleteRecipe have no setters, so the
        /// SelectedRecipe setter raises their change notices.
        /// </summary>
        [DataSourceProperty]
        public bool HasSelectedRecipe => SelectedRecipe != null;

        [DataSourceProperty]
        public bool CanLoadRecipe => SelectedRecipe != null && ViewModel != null;

        [DataSourceProperty]
        public bool CanDeleteRecipe
        {
            get
            {
                // Only a selection is required here; whether the recipe may be removed is decided
                // by RecipeManager.DeleteRecipe after the user confirms.
                return SelectedRecipe != null;
            }
        }

        /// <summary>
        /// Computed from the native view model's free-mode state with no backing field, so
        /// OnRefresh re-raises it along with CanSaveCurrentRecipe.
        /// </summary>
        [DataSourceProperty]
        public bool CanOpenRecipe => ViewModel != null && ViewModel.IsInFreeMode;

        [DataSourceProperty]
        public bool CanSaveCurrentRecipe
        {
            get
            {
                return ViewModel != null && ViewModel.IsInFreeMode;
            }
        }

        [DataSourceMethod]
        public void ExecuteSaveCurrentRecipe()
        {
            // 调试1：确认按钮点击事件已触发
            InformationManager.DisplayMessage(new InformationMessage("[调试1] 保存按钮点击事件已触发", Color.FromUint(4278235391u)));

            // Saving needs a live view model in free mode; otherwise the method stops after
            // showing a message.
            if (ViewModel == null)
            {
                InformationManager.DisplayMessage(new InformationMessage("[调试] ViewModel为空，终止保存", Colors.Red));
                return;
            }
            if (!ViewModel.IsInFreeMode)
            {
                InformationManager.DisplayMessage(new InformationMessage("[调试] 当前不在自由模式，终止保存", Colors.Red));
                return;
            }

            // The crafting object is read from the private _crafting field; a missing field or a
            // value of another type ends in a null template and stops the save.
            var craftingField = typeof(WeaponDesignVM).GetField("_crafting", BindingFlags.NonPublic | BindingFlags.Instance);
            var crafting = craftingField?.GetValue(ViewModel) as Crafting;
            var template = crafting?.CurrentCraftingTemplate;
            if (template == null)
            {
                InformationManager.DisplayMessage(new InformationMessage("[调试] 无法获取当前武器模板", Colors.Red));
                return;
            }
            InformationManager.DisplayMessage(new InformationMessage($"[调试2] 当前模板: {template.StringId}", Color.FromUint(4278235391u)));

            // Slots are gathered in Blade, Guard, Handle, Pommel order; a missing field, empty
            // selector or empty piece id skips that slot with a message, so the list can hold zero
            // to four entries.
            var slots = new List<CraftingPieceSlotData>();
            AddSlotIfValid(slots, CraftingPiece.PieceTypes.Blade, "_selectedBladePiece");
            AddSlotIfValid(slots, CraftingPiece.PieceTypes.Guard, "_selectedGuardPiece");
            AddSlotIfValid(slots, CraftingPiece.PieceTypes.Handle, "_selectedHandlePiece");
            AddSlotIfValid(slots, CraftingPiece.PieceTypes.Pommel, "_selectedPommelPiece");

            InformationManager.DisplayMessage(new InformationMessage($"[调试3] 收集到有效槽位: {slots.Count} 个", Color.FromUint(4278235391u)));

            // The weapon name comes from the private _itemName field and is null when that field
            // is missing or not a string.
            var itemNameField = typeof(WeaponDesignVM).GetField("_itemName", BindingFlags.NonPublic | BindingFlags.Instance);
            var weaponNameStr = itemNameField?.GetValue(ViewModel) as string;

            // RecipeName is trimmed and falls back to a fixed default name when blank, while
            // WeaponName keeps the raw value, possibly null; SchemaVersion 2 makes MigrateV1ToV2
            // leave the recipe alone.
            var recipe = new CraftingRecipeData
            {
                RecipeName = string.IsNullOrWhiteSpace(weaponNameStr) ? "未命名配方" : weaponNameStr.Trim(),
                WeaponTemplateId = template.StringId,
                WeaponName = weaponNameStr,
                Pieces = slots,
                SchemaVersion = 2
            };

            RecipeManager.Instance.AddRecipe(recipe);
            InformationManager.DisplayMessage(new InformationMessage($"[调试4] 配方已写入管理器: {recipe.RecipeName}", Color.FromUint(4278241363u)));

            // With the panel closed, the list is rebuilt on the next opening by the
            // IsRecipePanelOpen setter.
            if (IsRecipePanelOpen)
            {
                LoadRecipeList();
                InformationManager.DisplayMessage(new InformationMessage("[调试5] 配方列表已刷新", Color.FromUint(4278241363u)));
            }

            OnPropertyChanged(nameof(CanSaveCurrentRecipe));
        }

        [DataSourceMethod]
        public void ExecuteLoadSelectedRecipe()
        {
            // Both the selection and the native view model are needed, matching CanLoadRecipe.
            if (SelectedRecipe == null || ViewModel == null)
            {
                InformationManager.DisplayMessage(new InformationMessage("请先选中一个配方", Colors.Red));
                return;
            }

            var data = SelectedRecipe.Recipe;
            // A recipe with no slots is treated as damaged, so a save that gathered zero slots
            // cannot be loaded.
            if (data == null || data.Pieces == null || data.Pieces.Count == 0)
            {
                InformationManager.DisplayMessage(new InformationMessage("配方数据损坏", Colors.Red));
                return;
            }

            try
            {
                var targetTemplate = MBObjectManager.Instance.GetObject<CraftingTemplate>(data.WeaponTemplateId);
                if (targetTemplate == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage("目标武器类型不存在", Colors.Red));
                    return;
                }

                // The buffer follows the order of Pieces, not piece-type indexes; every id must
                // resolve, and one unknown piece ends the load before the screen is changed.
                var engineBuffer = new (CraftingPiece CurrentUsablePiece, int PieceLength)[data.Pieces.Count];
                for (int i = 0; i < data.Pieces.Count; i++)
                {
                    var slot = data.Pieces[i];
                    var piece = MBObjectManager.Instance.GetObject<CraftingPiece>(slot.PieceId);
                    if (piece == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage($"部件不存在：{slot.PieceId}", Colors.Red));
                        return;
                    }
                    // Clamps the scale to 50..150; e.g. 30 becomes 50, 170 becomes 150 and 120
                    // stays 120.
                    int scale = slot.Scale < 50 ? 50 : (slot.Scale > 150 ? 150 : slot.Scale);
                    engineBuffer[i] = (piece, scale);
                }

                // SetDesignManually is private, so it is found by reflection and called with three
                // arguments: the template, the piece buffer and true.
                var setManualMethod = typeof(WeaponDesignVM).GetMethod("SetDesignManually", BindingFlags.NonPublic | BindingFlags.Instance);
                if (setManualMethod == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage("找不到原生加载方法", Colors.Red));
                    return;
                }

                setManualMethod.Invoke(ViewModel, new object[] { targetTemplate, engineBuffer, true });

                // The saved weapon name is written back into _itemName after the design is set; a
                // null name becomes empty.
                var weaponNameField = typeof(WeaponDesignVM).GetField("_itemName", BindingFlags.NonPublic | BindingFlags.Instance);
                weaponNameField?.SetValue(ViewModel, data.WeaponName ?? string.Empty);
                CurrentLoadedRecipeName = data.RecipeName;
                // Closing the panel before RefreshValues keeps OnRefresh from rebuilding the list
                // during the load.
                IsRecipePanelOpen = false;
                ViewModel.RefreshValues();

                InformationManager.DisplayMessage(new InformationMessage($"已加载配方：{data.RecipeName}", Color.FromUint(4278241363u)));
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps errors thrown inside SetDesignManually in a
                // TargetInvocationException, so the original error is its inner exception.
                InformationManager.DisplayMessage(new InformationMessage($"加载失败：{ex.Message}\n{ex.StackTrace}", Colors.Red));
            }
        }

        [DataSourceMethod]
        public void ExecuteDeleteSelectedRecipe()
        {
            if (SelectedRecipe == null)
            {
                InformationManager.DisplayMessage(new InformationMessage("请先选中一个配方", Colors.Red));
                return;
            }

            // The confirm callback reads SelectedRecipe when the user confirms, not when the
            // button was clicked.
            InformationManager.ShowInquiry(new InquiryData(
                "删除配方",
                "确定要删除该配方吗？此操作无法撤销。",
                true, true,
                "确定", "取消",
                () =>
                {
                    // A false result is reported as a built-in preset that cannot be deleted; the
                    // list and selection then stay as they are.
                    bool success = RecipeManager.Instance.DeleteRecipe(SelectedRecipe.Id);
                    if (success)
                    {
                        // The list is reloaded before the selection is cleared, and clearing it
                        // re-raises the Can* flags so the buttons turn off.
                        LoadRecipeList();
                        SelectedRecipe = null;
                        InformationManager.DisplayMessage(
                            new InformationMessage("配方已删除", Color.FromUint(4278241363u)));
                    }
                    else
                    {
                        InformationManager.DisplayMessage(
                            new InformationMessage("删除失败：内置预设配方不可删除", Colors.Red));
                    }
                },
                null));
        }

        [DataSourceMethod]
        public void ExecuteExportSelectedRecipe()
        {
            // With no selection, or an id the manager no longer holds, the export does nothing and
            // shows no message.
            if (SelectedRecipe == null) return;

            // 从管理器重新读取最新完整数据
            // 不能用列表里的 Recipe 属性（创建时快照，后续编辑不会更新）
            var latest = RecipeManager.Instance.GetRecipeById(SelectedRecipe.Id);
            if (latest == null) return;

            // 调用 SmithMod 原生导出方法
            RecipeManager.Instance.ExportSingleToDesktop(latest);
        }

        [DataSourceMethod]
        public void ExecuteRenameSelectedRecipe()
        {
            if (SelectedRecipe == null) return;
            // Id and name are captured now so the confirm callback renames this recipe even if the
            // selection changes while the popup is open.
            string targetId = SelectedRecipe.Id;
            string currentName = SelectedRecipe.RecipeName;

            // 使用非阻塞输入弹窗
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "重命名配方",                    // 弹窗标题
                "请输入新的配方名称",             // 提示文本
                true,                          // 显示确认按钮
                true,                          // 显示取消按钮
                "确认",                        // OK按钮文本
                "取消",                        // 取消按钮文本
                (string newName) => OnRenameConfirmed(targetId, newName),  // OK回调
                null,                          // 取消回调
                false,
                null,                          // 无输入验证
                string.Empty,
                currentName                   // 预填当前名称
            ));
        }

        // 重命名确认回调（由 ShowTextInquiry 的 okAction 触发）
        private void OnRenameConfirmed(string recipeId, string newName)
        {
            // Blank or whitespace-only names are refused; any other name goes to the manager
            // untrimmed, unlike the save path, which trims.
            if (string.IsNullOrWhiteSpace(newName))
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("配方名称不能为空", Colors.Red));
                return;
            }

            bool success = RecipeManager.Instance.UpdateRecipeName(recipeId, newName);
            if (success)
            {
                // 必须刷新列表，否则UI不显示新名字
                LoadRecipeList();

                // 重新选中该项
                var updatedItem = _recipeList.FirstOrDefault(r => r.Id == recipeId);
                // If the renamed recipe is filtered out of the list by template, SelectedRecipe
                // keeps pointing at the old item object.
                if (updatedItem != null)
                {
                    updatedItem.IsSelected = true;
                    SelectedRecipe = updatedItem;
                }

                InformationManager.DisplayMessage(
                    new InformationMessage("已重命名为：" + newName, Color.FromUint(4278241363u)));
            }
            else
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("重命名失败：内置预设配方不可修改", Colors.Red));
            }
        }

        [DataSourceMethod]
        public void ExecuteImportRecipes()
        {
            // 使用非阻塞输入弹窗
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "导入配方",                    // 弹窗标题
                "请输入配方文件名（支持带/不带.json后缀）",  // 提示文本
                true,                          // 显示确认按钮
                true,                          // 显示取消按钮
                "确认",                        // OK按钮文本
                "取消",                        // 取消按钮文本
                OnImportFileNameConfirmed,    // OK回调
                null,                          // 取消回调
                false,
                null,                          // 无输入验证
                string.Empty,
                string.Empty                  // 无预填内容
            ));
        }

        // 导入文件名确认回调（由 ShowTextInquiry 的 okAction 触发）
        private void OnImportFileNameConfirmed(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("文件名不能为空", Colors.Red));
                return;
            }

            // 自动补全 .json 后缀（兼容用户不输入后缀的情况）
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // E.g. "swords" becomes "swords.json", while "swords.JSON" is kept as is because
                // the check ignores case.
                fileName += ".json";
            }

            // Files are looked up in the current user's desktop folder only.
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string fullPath = System.IO.Path.Combine(desktopPath, fileName);

            // A missing file stops the import with a message before RecipeManager is called.
            if (!System.IO.File.Exists(fullPath))
            {
                InformationManager.DisplayMessage(
                    new InformationMessage("桌面未找到文件：" + fileName, Colors.Red));
                return;
            }

            // The success message follows the call whatever it imported, and the list is reloaded
            // so imported recipes for the current template appear.
            RecipeManager.Instance.ImportRecipes(fullPath, false);
            LoadRecipeList();
            InformationManager.DisplayMessage(
                new InformationMessage("成功导入：" + fileName, Color.FromUint(4278241363u)));
        }

        /// <summary>
        /// Rebuilds the panel list from RecipeManager.LoadedRecipes, making a new RecipeItemVM for
        /// each recipe; SelectedRecipe is not reset here and may refer to an item no longer in the
        /// list.
        /// </summary>
        private void LoadRecipeList()
        {
            _recipeList.Clear();
            var all = RecipeManager.Instance.LoadedRecipes;
            // A null recipe collection leaves the list empty.
            if (all == null) return;

            string currentTemplateId = GetCurrentTemplateId();
            foreach (var data in all)
            {
                // Only recipes for the template now on the screen are listed; with no current
                // template id, all recipes are shown.
                if (!string.IsNullOrEmpty(currentTemplateId) && data.WeaponTemplateId != currentTemplateId)
                    continue;

                var item = new RecipeItemVM(data, OnRecipeItemSelected);
                _recipeList.Add(item);
            }
        }

        /// <summary>
        /// Reads one private selector field of the native view model and appends a slot for its
        /// piece; every failure shows a message and appends nothing.
        /// </summary>
        private void AddSlotIfValid(List<CraftingPieceSlotData> slots, CraftingPiece.PieceTypes type, string fieldName)
        {
            var field = typeof(WeaponDesignVM).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                InformationManager.DisplayMessage(new InformationMessage($"[调试] 找不到字段 {fieldName}", Colors.Red));
                return;
            }

            var pieceVM = field.GetValue(ViewModel) as CraftingPieceVM;
            if (pieceVM == null)
            {
                InformationManager.DisplayMessage(new InformationMessage($"[调试] {fieldName} 实例为空", Colors.Red));
                return;
            }

            // The selector wraps a usable-piece object that wraps the CraftingPiece, so both
            // levels are checked before the id is used.
            var piece = pieceVM.CraftingPiece?.CraftingPiece;
            if (piece == null || string.IsNullOrEmpty(piece.StringId))
            {
                InformationManager.DisplayMessage(new InformationMessage($"[调试] {type} 部件ID为空", Colors.Red));
                return;
            }

            // The screen sizes are stored with 100 added; e.g. BladeSize -20 gives 80 and
            // BladeSize 0 gives 100, and loading later clamps the result to 50..150.
            int scale = 100;
            switch (type)
            {
                case CraftingPiece.PieceTypes.Blade:  scale = ViewModel.BladeSize + 100; break;
                case CraftingPiece.PieceTypes.Guard:  scale = ViewModel.GuardSize + 100; break;
                case CraftingPiece.PieceTypes.Handle: scale = ViewModel.HandleSize + 100; break;
                case CraftingPiece.PieceTypes.Pommel: scale = ViewModel.PommelSize + 100; break;
            }

            slots.Add(new CraftingPieceSlotData
            {
                PieceType = (int)type,
                PieceId = piece.StringId,
                Scale = scale
            });
        }

        /// <summary>
        /// Runs after each native RefreshValues; the free-mode flags are re-raised because they are
        /// computed, and the list is rebuilt only while the panel is open.
        /// </summary>
        public override void OnRefresh()
        {
            base.OnRefresh();
            OnPropertyChanged(nameof(CanOpenRecipe));
            OnPropertyChanged(nameof(CanSaveCurrentRecipe));
            if (IsRecipePanelOpen)
            {
                LoadRecipeList();
            }
        }

        /// <summary>
        /// Clears the list and the shared loaded-recipe name so nothing from this screen carries
        /// over to the next mixin instance.
        /// </summary>
        public override void OnFinalize()
        {
            base.OnFinalize();
            _recipeList?.Clear();
            CurrentLoadedRecipeName = null;
        }
    }
}
