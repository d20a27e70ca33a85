/*
 * Checks what loading and unloading the module does to the game. This covers the popup constructor
 * patch, the edited crafting movies and their dump file, the recipe mixin on the design view
 * model, and the load message printed when a game starts.
 */
using System.Xml;
using HarmonyLib;
using SmithMod;
using SmithMod.Managers;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.GauntletUI;

public class ModuleTests
{
    /// <summary>
    /// SelectSingleNode gives null when nothing matches, so a missing node ends the test with an
    /// exception rather than a failed assertion.
    /// </summary>
    private static string Attribute(XmlDocument movie, string xpath, string name) => ((XmlElement)movie.SelectSingleNode(xpath)).GetAttribute(name);

    [Fact]
    public void LoadingTheModuleSetsUpTheManagerThePatchTheMoviesAndTheMixin()
    {
        using var game = new GameSession();

        Assert.NotNull(RecipeManager.Instance);
        // Single also requires the popup to have exactly one declared constructor, and the patch
        // on it must be owned by the mod's id.
        var constructor = AccessTools.GetDeclaredConstructors(typeof(WeaponDesignResultPopupVM)).Single();
        Assert.Contains(SmithModSubModule.ModUniqueId, Harmony.GetPatchInfo(constructor).Owners);
        Assert.NotNull(MovieLoader.LoadMovieXml("Crafting").SelectSingleNode("//ButtonWidget[@Id='SaveCurrentRecipeButton']"));
        // Opening the panel works only if the mixin added the command and property to the view
        // model.
        game.Run("ExecuteOpenRecipePopup");
        Assert.Equal(true, game.Get("IsRecipePanelOpen"));
    }

    [Fact]
    public void ScreenPatchesPlaceTheRecipeWidgetsAndAreDumped()
    {
        using var game = new GameSession();

        var crafting = MovieLoader.LoadMovieXml("Crafting");
        var main = crafting.SelectSingleNode("//Widget[@Id='MainActionParent']");
        // The save button must sit directly before MainActionParent, whose children now stack
        // vertically.
        Assert.Equal("SaveCurrentRecipeButton", ((XmlElement)main.PreviousSibling).GetAttribute("Id"));
        Assert.Equal("VerticalTopToBottom", ((XmlElement)main).GetAttribute("StackLayout.LayoutMethod"));
        Assert.NotNull(crafting.SelectSingleNode("//CraftingScreenWidget/Children/Widget[@Id='RecipePopupContainer']"));

        var category = MovieLoader.LoadMovieXml("CraftingCategory");
        // The recipe mode button is expected as the second child of ModeSelection, with the orders
        // and free mode buttons narrowed to 150 and their margins zeroed.
        Assert.Equal("RecipeModeButton", Attribute(category, "//Widget[@Id='ModeSelection']/Children/*[2]", "Id"));
        Assert.Equal("150", Attribute(category, "//ButtonWidget[@Id='CraftingOrdersButton']", "SuggestedWidth"));
        Assert.Equal("150", Attribute(category, "//Widget[Children/ButtonWidget/@Id='CraftingOrdersButton']", "SuggestedWidth"));
        Assert.Equal("0,0,0,0", Attribute(category, "//Widget[Children/ButtonWidget/@Id='CraftingOrdersButton']", "Margin"));
        Assert.Equal("150", Attribute(category, "//ButtonWidget[@Id='CraftingFreeModeButton']", "SuggestedWidth"));
        Assert.Equal("0,0,0,0", Attribute(category, "//ButtonWidget[@Id='CraftingFreeModeButton']", "Margin"));

        var dumped = new XmlDocument();
        // The edited movie is also written under Documents/Logs/UIExtenderEx and must match the
        // loaded one exactly.
        dumped.Load(Path.Combine(game.Documents, "Logs", "UIExtenderEx", "CraftingCategory.xml"));
        Assert.Equal(category.OuterXml, dumped.OuterXml);
    }

    [Fact]
    public void StartingAGameShowsTheLoadMessage()
    {
        using var game = new GameSession();

        // StartGame gets no starter object, and the message is read from the captured console.
        game.Module.StartGame(new Game(), null);

        Assert.Contains("[SmithMod v0.0.1] 锻造模组已成功加载！", game.Messages);
    }

    [Fact]
    public void UnloadingRemovesThePatchAndTheScreenExtensions()
    {
        using var game = new GameSession();
        // A recipe is loaded first so the popup patch would have a name to put in. After
        // unloading, the crafted name must come back unchanged.
        game.Save("Blade Runner");
        game.OpenAndSelect("Blade Runner");
        game.Run("ExecuteLoadSelectedRecipe");

        game.Module.UnloadSubModule();

        Assert.Equal("Iron Sword", game.Craft("Iron Sword"));
        Assert.Null(MovieLoader.LoadMovieXml("Crafting").SelectSingleNode("//*[@Id='SaveCurrentRecipeButton']"));
        // A fresh design view model has no recipe property left, so the by-name lookup gives null.
        Assert.Null(new WeaponDesignVM(new Crafting(GameSession.Template("OneHandedSword"))).GetPropertyValue("IsRecipePanelOpen"));
    }
}
