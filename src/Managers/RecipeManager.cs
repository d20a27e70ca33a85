/*
 * Keeps one in-memory list of crafting recipes built from two JSON sources: a preset file inside
 * the module folder, which is only read, and a per-user file under the Documents config folder.
 * Initialize creates the singleton and fills the list. Every later add, delete, rename or import
 * edits that same list and then rewrites the user file. Presets carry a PRESET_ id prefix, which
 * blocks deleting or renaming them and keeps them out of the user file. Load, save, export and
 * import errors are caught and shown as in-game messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SmithMod.Data;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace SmithMod.Managers
{
    public class RecipeManager
    {
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DefaultValueHandling = DefaultValueHandling.Include
        };

        /// <summary>
        /// Null until Initialize runs; each Initialize call replaces it with a fresh instance and
        /// reloads from disk.
        /// </summary>
        public static RecipeManager Instance { get; private set; }

        /// <summary>
        /// Holds presets and user recipes together, told apart only by the id prefix, and kept
        /// newest-first by CreateTimestamp.
        /// </summary>
        private readonly List<CraftingRecipeData> _loadedRecipes = new List<CraftingRecipeData>();
        private readonly string _userConfigDir;
        private readonly string _userRecipeFile;
        private readonly string _modPresetFile;

        public IReadOnlyList<CraftingRecipeData> LoadedRecipes => _loadedRecipes;

        private RecipeManager()
        {
            // Personal resolves to the user's Documents folder on Windows, so user recipes are
            // stored apart from the module's own files.
            var myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            _userConfigDir = Path.Combine(myDocumentsPath, "Mount and Blade II Bannerlord", "Configs", "SmithMod");
            _userRecipeFile = Path.Combine(_userConfigDir, "user_recipes.json");

            // BasePath.Name is the game root folder; nothing in this class writes to this file.
            _modPresetFile = Path.Combine(BasePath.Name, "Modules", "SmithMod", "Presets", "default_recipes.json");
        }

        public static void Initialize()
        {
            Instance = new RecipeManager();
            Instance.LoadAllRecipes();
        }

        /// <summary>加载所有配方：首先读取 MOD 内置预设，再加载用户自定义配方，去重后统一排序。</summary>
        public void LoadAllRecipes()
        {
            // Starts from empty so a reload replaces the list instead of appending to it.
            _loadedRecipes.Clear();

            // 1. 加载内置 JSON 预设套装
            if (File.Exists(_modPresetFile))
            {
                try
                {
                    var presetJson = File.ReadAllText(_modPresetFile);
                    var presetRoot = JsonConvert.DeserializeObject<RecipeSaveRoot>(presetJson, _jsonSettings);
                    if (presetRoot?.Recipes != null)
                    {
                        // 为内置预设打上标记，与用户配方区分
                        foreach (var r in presetRoot.Recipes)
                        {
                            // Prevents a doubled prefix: id 'abc' becomes 'PRESET_abc', while
                            // 'PRESET_abc' stays as is. A null RecipeId throws here, and the whole
                            // preset file is reported as failed.
                            if (!r.RecipeId.StartsWith("PRESET_"))
                            {
                                r.RecipeId = "PRESET_" + r.RecipeId;
                            }
                        }
                        _loadedRecipes.AddRange(presetRoot.Recipes);
                    }
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage($"[SmithMod] 内置配方加载失败: {ex.Message}", Colors.Red));
                }
            }

            // 2. 加载用户本地存档
            if (File.Exists(_userRecipeFile))
            {
                try
                {
                    var json = File.ReadAllText(_userRecipeFile);
                    // A malformed user file leaves the presets that were already loaded in place;
                    // only the user recipes are missing for this load.
                    var userRoot = JsonConvert.DeserializeObject<RecipeSaveRoot>(json, _jsonSettings);
                    if (userRoot?.Recipes != null)
                        _loadedRecipes.AddRange(userRoot.Recipes);
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage($"[SmithMod] 用户配方加载失败: {ex.Message}", Colors.Red));
                }
            }

            // 消重：用 RecipeId 作为唯一键
            var distinct = _loadedRecipes.GroupBy(r => r.RecipeId).Select(g => g.First()).ToList();
            // The list is rebuilt from the deduplicated copy. GroupBy keeps first-seen order and
            // First takes the earliest entry, so on a duplicate id a preset beats a user recipe.
            _loadedRecipes.Clear();
            _loadedRecipes.AddRange(distinct);
            _loadedRecipes.ForEach(r => r.MigrateV1ToV2());

            // 按时间倒序排列
            _loadedRecipes.Sort((a, b) => b.CreateTimestamp.CompareTo(a.CreateTimestamp));
        }

        /// <summary>
        /// Rewrites the whole user file from the current list, leaving out PRESET_ entries. On
        /// failure only a message is shown, and the in-memory list keeps the change.
        /// </summary>
        private void SaveUserRecipes()
        {
            try
            {
                if (!Directory.Exists(_userConfigDir))
                    Directory.CreateDirectory(_userConfigDir);

                // 过滤掉所有的内置预设
                var userRecipes = _loadedRecipes.Where(r => !r.RecipeId.StartsWith("PRESET_")).ToList();

                var root = new RecipeSaveRoot { Recipes = userRecipes };
                var json = JsonConvert.SerializeObject(root, _jsonSettings);
                File.WriteAllText(_userRecipeFile, json);
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage($"[SmithMod] 配方保存失败: {ex.Message}", Colors.Red));
            }
        }

        /// <summary>添加新配方，生成唯一 RecipeId 和时间戳</summary>
        public void AddRecipe(CraftingRecipeData recipe)
        {
            // Any id or timestamp the caller set is overwritten. A GUID in "N" format is 32 hex
            // digits, so it can never start with PRESET_, and the new recipe is always a user
            // recipe.
            recipe.RecipeId = Guid.NewGuid().ToString("N");
            recipe.CreateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Inserting at index 0 avoids a full re-sort, because the new timestamp is the current
            // time.
            _loadedRecipes.Insert(0, recipe); // 插入头部，最新的放在最前
            SaveUserRecipes();
        }

        public bool DeleteRecipe(string recipeId)
        {
            var target = GetRecipeById(recipeId);
            // Returns false both for an unknown id and for a preset; the file is rewritten only
            // when a recipe is actually removed.
            if (target == null || target.RecipeId.StartsWith("PRESET_")) return false; // 预设套装绝不允许删除！

            _loadedRecipes.Remove(target);
            SaveUserRecipes();
            return true;
        }

        public CraftingRecipeData GetRecipeById(string recipeId)
        {
            return _loadedRecipes.FirstOrDefault(r => r.RecipeId == recipeId);
        }

        /// <summary>修改单条配方的名称并保存</summary>
        public bool UpdateRecipeName(string recipeId, string newName)
        {
            var target = GetRecipeById(recipeId);
            if (target != null && target.RecipeId.StartsWith("PRESET_")) return false; // 预设禁止重命名

            if (target != null)
            {
                target.RecipeName = newName;
                SaveUserRecipes();
                return true;
            }
            return false;
        }

        /// <summary>将指定单条配方导出到用户桌面。</summary>
        public void ExportSingleToDesktop(CraftingRecipeData recipe)
        {
            try
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // 尝试根据配方名称构造文件名（移除非法路径字符）
                char[] invalidChars = Path.GetInvalidFileNameChars();
                // Splits on the invalid characters and rejoins with '_', so 'a/b' becomes 'a_b'. A
                // null RecipeName throws here and ends in the failure message.
                string safeName = string.Join("_", recipe.RecipeName.Split(invalidChars));

                // 附加时间戳，防止重名覆盖
                string fileName = $"recipe_{safeName}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.json";
                string outPath = Path.Combine(desktopDir, fileName);

                var root = new RecipeSaveRoot { Recipes = new List<CraftingRecipeData> { recipe } };
                var json = JsonConvert.SerializeObject(root, _jsonSettings);
                File.WriteAllText(outPath, json);

                InformationManager.DisplayMessage(new InformationMessage($"配方已导出到桌面：{fileName}", Colors.Green));
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage($"导出失败: {ex.Message}", Colors.Red));
            }
        }

        /// <summary>从指定路径合并导入配方集数据。</summary>
        public void ImportRecipes(string path, bool overwrite = false)
        {
            try
            {
                // A missing path returns silently with no message, unlike a parse failure.
                if (!File.Exists(path)) return;

                var json = File.ReadAllText(path);
                var root = JsonConvert.DeserializeObject<RecipeSaveRoot>(json, _jsonSettings);
                if (root?.Recipes == null) return;

                int importedCount = 0;
                foreach (var recipe in root.Recipes)
                {
                    recipe.MigrateV1ToV2();
                    // Checked against the live list, so a second entry with the same id in the
                    // same file counts as existing. It is skipped, or with overwrite it replaces
                    // the first entry.
                    bool exists = _loadedRecipes.Any(r => r.RecipeId == recipe.RecipeId);
                    if (exists && !overwrite) continue;

                    // Imported recipes keep their own id and timestamp; they are appended, and the
                    // sort below puts them in place.
                    if (exists) _loadedRecipes.RemoveAll(r => r.RecipeId == recipe.RecipeId);
                    _loadedRecipes.Add(recipe);
                    importedCount++;
                }

                // Saved before sorting, so the file holds insertion order. LoadAllRecipes sorts
                // again on the next load. importedCount covers both new and replaced recipes.
                SaveUserRecipes();
                _loadedRecipes.Sort((a, b) => b.CreateTimestamp.CompareTo(a.CreateTimestamp));
                InformationManager.DisplayMessage(new InformationMessage($"成功导入 {importedCount} 个配方", Colors.Green));
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage($"导入失败: {ex.Message}", Colors.Red));
            }
        }
    }
}
