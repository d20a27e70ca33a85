/*
 * Exercises the recipe workflow end to end through a GameSession: saving the design, listing and
 * previewing recipes in the panel, loading them back onto the design, and renaming, deleting,
 * exporting and importing them. Tests either save through the screen, or write the user file
 * directly and call LoadAllRecipes so the manager rereads it. Results are checked in three places:
 * the panel's list, the user JSON file and the captured console messages. A built-in preset
 * appears in the OneHandedSword list and refuses any change.
 */
using SmithMod.Managers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using static TaleWorlds.Core.CraftingPiece.PieceTypes;

public class RecipeTests
{
    /// <summary>
    /// The four standard OneHandedSword pieces at scale 100 by slot type, where 0 is the blade and
    /// 3 the pommel, as the saved output below shows.
    /// </summary>
    private static readonly (int, string, int)[] SwordPieces = [(0, "empire_blade_1", 100), (1, "empire_guard_1", 100), (2, "empire_grip_1", 100), (3, "empire_pommel_1", 100)];

    /// <summary>
    /// The selected blade's string id, reached through the view model's piece and the CraftingPiece
    /// it wraps.
    /// </summary>
    private static string BladeOf(GameSession game) => game.Design.GetSelectedPiece(Blade).CraftingPiece.CraftingPiece.StringId;

    [Fact]
    public void SavingWritesTheTemplatePiecesScalesAndName()
    {
        using var game = new GameSession();
        game.Design.SwitchToPiece(GameSession.Piece("empire_blade_2"));
        // Sizes are offsets from a scale of 100, so -20 is saved as 80 and the pommel's +10 as
        // 110.
        game.Design.SetPieceSize(Blade, -20);
        game.Design.SetPieceSize(Pommel, 10);

        // The surrounding spaces are trimmed from the saved name.
        game.Save(" Blade Runner ");

        var recipe = game.UserRecipes().Single();
        Assert.Equal("Blade Runner", (string)recipe["RecipeName"]);
        Assert.Equal("OneHandedSword", (string)recipe["WeaponTemplateId"]);
        Assert.Equal(["0 empire_blade_2 80", "1 empire_guard_1 100", "2 empire_grip_1 100", "3 empire_pommel_1 110"],
            recipe["Pieces"].Select(p => $"{p["PieceType"]} {p["PieceId"]} {p["Scale"]}"));
    }

    [Fact]
    public void SavingNeedsFreeModeAndNamesAnUnnamedWeapon()
    {
        using var game = new GameSession();
        // Outside free mode the save command does nothing and does not even create the file.
        game.Design.IsInFreeMode = false;
        game.Save("Ordered");
        Assert.False(File.Exists(game.UserFile));

        game.Design.IsInFreeMode = true;
        // A blank name is replaced by the default recipe name asserted below.
        game.Save("  ");
        Assert.Equal("未命名配方", (string)game.UserRecipes().Single()["RecipeName"]);
    }

    [Fact]
    public void PanelListsTheCurrentTemplatesRecipesNewestFirstWithOneSelection()
    {
        using var game = new GameSession();
        // Two sword recipes and one polearm recipe are saved before the design returns to the
        // sword template.
        game.Save("Old");
        game.Save("New");
        game.Design.ChangeTemplate(GameSession.Template("TwoHandedPolearm"));
        game.Save("Spear");
        game.Design.ChangeTemplate(GameSession.Template("OneHandedSword"));

        game.Run("ExecuteOpenRecipePopup");
        // Only sword recipes are listed, newest first, with the preset after the user's own.
        Assert.Equal(["New", "Old", "帝国单手剑"], game.Names);
        // The preview id joins each piece id and its scale as id:scale, separated by semicolons,
        // in slot order.
        Assert.Equal("empire_blade_1:100;empire_guard_1:100;empire_grip_1:100;empire_pommel_1:100", game.Entry("New").Visual.Id);
        // Selecting a second entry clears the first, so only one stays selected.
        game.Select("Old");
        game.Select("New");
        Assert.Equal(["New"], game.List.Where(r => r.IsSelected).Select(r => r.Name));

        game.Design.ChangeTemplate(GameSession.Template("TwoHandedPolearm"));
        // After a template change, RefreshValues rebuilds the list with that template's recipes
        // only; no preset shows for the polearm.
        game.Design.RefreshValues();
        Assert.Equal(["Spear"], game.Names);

        // The panel is still open here, so the open command closes it, and the close command
        // closes it too.
        game.Run("ExecuteOpenRecipePopup");
        Assert.Equal(false, game.Get("IsRecipePanelOpen"));
        game.Run("ExecuteOpenRecipePopup");
        game.Run("ExecuteCloseRecipePopup");
        Assert.Equal(false, game.Get("IsRecipePanelOpen"));
    }

    [Fact]
    public void PreviewSkipsSlotsTheTemplateCannotUseAndNeedsEveryRequiredSlot()
    {
        using var game = new GameSession();
        // Spear carries a guard that the polearm preview leaves out, and Bladeless lacks the blade
        // slot.
        GameSession.WriteRecipes(game.UserFile,
            GameSession.Recipe("Spear", "TwoHandedPolearm", (0, "spear_blade_1", 100), (1, "empire_guard_1", 100), (2, "spear_handle_1", 90)),
            GameSession.Recipe("Bladeless", "OneHandedSword", SwordPieces[1..]));
        // Rereads the user file written directly above.
        RecipeManager.Instance.LoadAllRecipes();

        game.Run("ExecuteOpenRecipePopup");
        // A recipe missing a required slot gets an empty preview id and a message naming that
        // slot.
        Assert.Equal("", game.Entry("Bladeless").Visual.Id);
        Assert.Contains("配方缺少必填部件：Blade", game.Messages);
        game.Design.ChangeTemplate(GameSession.Template("TwoHandedPolearm"));
        game.Design.RefreshValues();
        // The guard is dropped from the preview, which leaves the blade and the handle at their
        // scales.
        Assert.Equal("spear_blade_1:100;spear_handle_1:90", game.Entry("Spear").Visual.Id);
    }

    [Fact]
    public void LoadingRestoresTheDesignAndNamesTheCraftedWeapon()
    {
        using var game = new GameSession();
        // The design is saved with the second blade at size 30, then changed to another blade,
        // size and name, so the load has something to undo.
        game.Design.SwitchToPiece(GameSession.Piece("empire_blade_2"));
        game.Design.SetPieceSize(Blade, 30);
        game.Save("Blade Runner");
        game.Design.SwitchToPiece(GameSession.Piece("empire_blade_1"));
        game.Design.SetPieceSize(Blade, 0);
        game.Design.ItemName = "Other";

        game.OpenAndSelect("Blade Runner");
        game.Run("ExecuteLoadSelectedRecipe");

        Assert.Equal("empire_blade_2", BladeOf(game));
        Assert.Equal(30, game.Design.BladeSize);
        Assert.Equal("Blade Runner", game.Design.ItemName);
        // Loading also closes the panel.
        Assert.Equal(false, game.Get("IsRecipePanelOpen"));
        // With a campaign whose item modifier is set, the crafted name is the modifier's text
        // wrapped around the loaded recipe name, not the name the popup was given.
        var behavior = new CraftingCampaignBehavior { CurrentItemModifier = new ItemModifier { Name = new TextObject("Fine {ITEMNAME}") } };
        Campaign.Current = new Campaign(behavior);
        Assert.Equal("Fine Blade Runner", game.Craft("Other"));
        behavior.CurrentItemModifier = null;
        // Without a modifier, the loaded name is used as it is.
        Assert.Equal("Blade Runner", game.Craft("Other"));
        // Finalising the screen drops the loaded name, so the given name passes through.
        game.Screen.OnFinalize();
        Assert.Equal("Other", game.Craft("Other"));
    }

    [Fact]
    public void LoadingClampsScalesAndChangesNothingForAnUnknownPiece()
    {
        using var game = new GameSession();
        // Huge has scales out of range, and Broken names a blade that does not exist.
        GameSession.WriteRecipes(game.UserFile,
            GameSession.Recipe("Huge", "OneHandedSword", (0, "empire_blade_2", 180), (1, "empire_guard_1", 30), (2, "empire_grip_1", 100), (3, "empire_pommel_1", 100)),
            GameSession.Recipe("Broken", "OneHandedSword", (0, "no_such_blade", 100), (1, "empire_guard_2", 100)));
        RecipeManager.Instance.LoadAllRecipes();

        game.OpenAndSelect("Huge");
        game.Run("ExecuteLoadSelectedRecipe");
        // Scales clamp to offsets of plus or minus 50: 180 would be +80 and becomes 50, and 30
        // would be -70 and becomes -50.
        Assert.Equal((50, -50), (game.Design.BladeSize, game.Design.GuardSize));

        game.OpenAndSelect("Broken");
        game.Run("ExecuteLoadSelectedRecipe");
        // An unknown piece stops the load, so the design keeps the blade, size and name that Huge
        // left.
        Assert.Contains("部件不存在：no_such_blade", game.Messages);
        Assert.Equal(("empire_blade_2", 50, "Huge"), (BladeOf(game), game.Design.BladeSize, game.Design.ItemName));
    }

    [Fact]
    public void RenamingSavesTheNewNameAndShowsIt()
    {
        using var game = new GameSession();
        game.Save("Old");
        game.OpenAndSelect("Old");

        game.Run("ExecuteRenameSelectedRecipe");
        // The rename prompt opens with the current name already filled in.
        Assert.Equal("Old", InformationManager.PendingTextInquiry.DefaultInputText);
        game.Answer("New");

        Assert.Equal("New", (string)game.UserRecipes().Single()["RecipeName"]);
        // The new name is written to the file and shown in the refreshed list.
        Assert.Equal(["New", "帝国单手剑"], game.Names);
    }

    [Fact]
    public void RenamingRefusesAnEmptyName()
    {
        using var game = new GameSession();
        game.Save("Old");
        game.OpenAndSelect("Old");

        game.Run("ExecuteRenameSelectedRecipe");
        // A blank answer is refused, and the file keeps the old name.
        game.Answer(" ");

        Assert.Contains("配方名称不能为空", game.Messages);
        Assert.Equal("Old", (string)game.UserRecipes().Single()["RecipeName"]);
    }

    [Fact]
    public void DeletingAsksFirstAndRemovesTheRecipe()
    {
        using var game = new GameSession();
        game.Save("Doomed");
        game.OpenAndSelect("Doomed");

        game.Run("ExecuteDeleteSelectedRecipe");
        // Answering no leaves the recipe in both the list and the file.
        game.Confirm(false);
        Assert.Contains("Doomed", game.Names);
        Assert.Single(game.UserRecipes());

        game.Run("ExecuteDeleteSelectedRecipe");
        game.Confirm(true);
        Assert.DoesNotContain("Doomed", game.Names);
        Assert.Empty(game.UserRecipes());
    }

    [Fact]
    public void ExportingWritesTheSelectedRecipeToTheDesktop()
    {
        using var game = new GameSession();
        game.Save("Night Blade");
        game.OpenAndSelect("Night Blade");

        game.Run("ExecuteExportSelectedRecipe");

        // The export is the only file on the Desktop, and its name holds the recipe name and two
        // groups of digits.
        var file = Directory.GetFiles(game.Desktop).Single();
        Assert.Matches(@"recipe_Night Blade_\d{8}_\d{6}\.json$", file);
        // The export uses the same Recipes wrapper as the user file.
        var recipes = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["Recipes"];
        Assert.Equal("Night Blade", (string)recipes.Single()["RecipeName"]);
    }

    [Fact]
    public void ImportingAddsTheDesktopFilesRecipes()
    {
        using var game = new GameSession();
        GameSession.WriteRecipes(Path.Combine(game.Desktop, "gift.json"), GameSession.Recipe("Gift", "OneHandedSword", SwordPieces));
        game.Run("ExecuteOpenRecipePopup");

        game.Run("ExecuteImportRecipes");
        // The file is named without its extension; .json is added, as the missing-file message
        // below shows.
        game.Answer("gift");

        Assert.Contains("Gift", game.Names);
        Assert.Equal("Gift", (string)game.UserRecipes().Single()["RecipeName"]);
    }

    [Fact]
    public void ImportingSkipsKnownIdsAndReportsAMissingFile()
    {
        using var game = new GameSession();
        GameSession.WriteRecipes(Path.Combine(game.Desktop, "gift.json"), GameSession.Recipe("Gift", "OneHandedSword", SwordPieces));
        game.Run("ExecuteOpenRecipePopup");
        game.Run("ExecuteImportRecipes");
        game.Answer("gift.json");

        // Importing the same file again finds every id already known and imports nothing.
        game.Run("ExecuteImportRecipes");
        game.Answer("gift.json");
        Assert.Contains("成功导入 0 个配方", game.Messages);

        game.Run("ExecuteImportRecipes");
        game.Answer("missing");
        Assert.Contains("桌面未找到文件：missing.json", game.Messages);
        // The list holds Gift and the preset, and only Gift is in the user file.
        Assert.Equal(2, game.List.Count);
        Assert.Single(game.UserRecipes());
    }

    [Fact]
    public void PresetIsListedNeverSavedAndWinsOverAUserRecipeWithItsId()
    {
        using var game = new GameSession();
        // A user recipe claims the preset's id.
        GameSession.WriteRecipes(game.UserFile, new { RecipeId = "PRESET_empire_sword", RecipeName = "Impostor", WeaponTemplateId = "OneHandedSword" });
        RecipeManager.Instance.LoadAllRecipes();

        game.Save("Mine");
        game.Run("ExecuteOpenRecipePopup");

        // The impostor is not listed; the preset keeps both its id and its own name.
        Assert.Equal(["Mine", "帝国单手剑"], game.Names);
        Assert.Equal("PRESET_empire_sword", game.Entry("帝国单手剑").Id);
        // Saving Mine rewrites the file with only the user's own recipe, so neither the preset nor
        // the recipe that shared its id is written.
        Assert.Equal(["Mine"], game.UserRecipes().Select(r => (string)r["RecipeName"]));
    }

    [Fact]
    public void PresetCanBeNeitherRenamedNorDeleted()
    {
        using var game = new GameSession();
        game.OpenAndSelect("帝国单手剑");

        // Both attempts are answered as their dialogs would be, and both are refused with
        // messages.
        game.Run("ExecuteRenameSelectedRecipe");
        game.Answer("Mine");
        game.Run("ExecuteDeleteSelectedRecipe");
        game.Confirm(true);

        Assert.Contains("重命名失败：内置预设配方不可修改", game.Messages);
        Assert.Contains("删除失败：内置预设配方不可删除", game.Messages);
        Assert.Equal(["帝国单手剑"], game.Names);
    }

    [Fact]
    public void VersionOneRecipesAreMigratedOnLoadAndOnImport()
    {
        using var game = new GameSession();
        // The first schema keeps one piece id and one size per slot in flat fields instead of a
        // Pieces list.
        object V1(string id) => new
        {
            RecipeId = id, RecipeName = id, WeaponTemplateId = "OneHandedSword",
            BladePieceId = "empire_blade_2", GuardPieceId = "empire_guard_2", HandlePieceId = "empire_grip_1", PommelPieceId = "empire_pommel_1",
            BladeSize = 120, GuardSize = 100, HandleSize = 100, PommelSize = 100
        };
        var imported = Newtonsoft.Json.Linq.JObject.FromObject(V1("Imported"));
        // The imported copy is marked version 1 in its own element.
        imported["SchemaVersion"] = 1;
        GameSession.WriteRecipes(game.UserFile, V1("Legacy")); // an older file has no version element
        GameSession.WriteRecipes(Path.Combine(game.Desktop, "old.json"), imported);
        RecipeManager.Instance.LoadAllRecipes();
        game.Run("ExecuteOpenRecipePopup");
        game.Run("ExecuteImportRecipes");
        game.Answer("old");

        var legacy = RecipeManager.Instance.GetRecipeById("Legacy");
        // Migration turns the flat blade fields into a blade piece with scale 120.
        Assert.Equal(("empire_blade_2", 120), (legacy.GetPieceId(Blade), legacy.GetPieceScale(Blade)));
        Assert.Equal("empire_guard_2", RecipeManager.Instance.GetRecipeById("Imported").GetPieceId(Guard));
        game.Select("Legacy");
        game.Run("ExecuteLoadSelectedRecipe");
        // Loaded onto the design, scale 120 becomes a size offset of 20.
        Assert.Equal(("empire_blade_2", 20), (BladeOf(game), game.Design.BladeSize));
    }
}
