/*
 * Gives each test its own throwaway game: a temporary HOME, captured console output, the
 * registered crafting data, the loaded module, and a crafting screen that is built only after the
 * module has loaded. The helpers drive the screen by command and property name, answer pending
 * inquiries through their own callbacks, and read or write the recipe JSON under Documents. The
 * session changes process-wide state: HOME, Console.Out, a static loaded-recipe name,
 * Campaign.Current and pending inquiries. For that reason tests run one at a time, and each
 * session must be disposed before the next begins.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmithMod;
using SmithMod.GUI.Mixins;
using SmithMod.GUI.ViewModels;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the game's part for one test: a HOME of its own with Documents and Desktop, the crafting
/// data, the module loaded through MBSubModuleBase, and a crafting screen in free mode on
/// OneHandedSword whose commands run through the view model's by-name lookups.
/// </summary>
internal sealed class GameSession : IDisposable
{
    /// <summary>
    /// Each session gets a fresh directory, and Dispose deletes it along with everything written
    /// into it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("smithmod").FullName;
    /// <summary>
    /// Kept so Dispose can hand the console back after the redirect below.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _messages = new();

    public GameSession()
    {
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Directory.CreateDirectory(Desktop);
        // HOME points at the temp directory, and the Documents and Desktop paths below are built
        // inside it, where the tests look for the module's files.
        Environment.SetEnvironmentVariable("HOME", _home);
        // Four directory levels up from the test binaries.
        BasePath.Name = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        // The property is static and is cleared here through reflection, so a recipe loaded in one
        // session cannot carry into the next.
        typeof(WeaponDesignVMMixin).GetProperty(nameof(WeaponDesignVMMixin.CurrentLoadedRecipeName))!.SetValue(null, null);
        // Redirected before the module loads, so its console messages land in Messages.
        Console.SetOut(_messages);
        CraftingData.Register();
        Module.LoadSubModule();
        // Built last, because the recipe commands and properties exist on the view model only
        // while the module is loaded, as the unload test shows.
        Screen = new CraftingVM(new Crafting(Template("OneHandedSword")));
    }

    /// <summary>
    /// The property initialiser runs before the constructor body, so LoadSubModule already has an
    /// instance.
    /// </summary>
    public MBSubModuleBase Module { get; } = new SmithModSubModule();
    public CraftingVM Screen { get; }
    public WeaponDesignVM Design => Screen.WeaponDesign;
    public string Messages => _messages.ToString();
    public string Documents => Path.Combine(_home, "Documents", "Mount and Blade II Bannerlord");
    public string UserFile => Path.Combine(Documents, "Configs", "SmithMod", "user_recipes.json");
    public string Desktop => Path.Combine(_home, "Desktop");

    public static CraftingTemplate Template(string id) => MBObjectManager.Instance.GetObject<CraftingTemplate>(id);
    public static CraftingPiece Piece(string id) => MBObjectManager.Instance.GetObject<CraftingPiece>(id);

    public void Run(string command) => Design.ExecuteCommand(command);
    public object Get(string property) => Design.GetPropertyValue(property);
    public MBBindingList<RecipeItemVM> List => (MBBindingList<RecipeItemVM>)Get("RecipeList");
    public IEnumerable<string> Names => List.Select(r => r.Name);
    /// <summary>
    /// First throws when no entry has the name, which fails the test at once.
    /// </summary>
    public RecipeItemVM Entry(string name) => List.First(r => r.Name == name);
    public void Select(string name) => Entry(name).ExecuteCommand("ExecuteSelect");

    public void Save(string weaponName)
    {
        Design.ItemName = weaponName;
        Run("ExecuteSaveCurrentRecipe");
    }

    public void OpenAndSelect(string name)
    {
        // The open command toggles the panel, so it runs only when the panel is closed; running it
        // on an open panel would close it.
        if (!(bool)Get("IsRecipePanelOpen")) Run("ExecuteOpenRecipePopup");
        Select(name);
    }

    /// <summary>Answers the pending text inquiry with the text, as its OK button does.</summary>
    public void Answer(string text)
    {
        // Read before HideInquiry, so the callback is still at hand once the dialog is gone.
        var inquiry = InformationManager.PendingTextInquiry;
        InformationManager.HideInquiry();
        inquiry.AffirmativeAction(text);
    }

    /// <summary>Answers the pending inquiry yes or no through its own callbacks.</summary>
    public void Confirm(bool yes)
    {
        var inquiry = InformationManager.PendingInquiry;
        InformationManager.HideInquiry();
        (yes ? inquiry.AffirmativeAction : inquiry.NegativeAction)?.Invoke();
    }

    /// <summary>
    /// The module patches the popup's constructor, so ItemName shows what the patch made of the
    /// given name; the other arguments stay null.
    /// </summary>
    public string Craft(string weaponName) =>
        new WeaponDesignResultPopupVM(new ItemObject(), new TextObject(weaponName), null, null, null, null, new MBBindingList<ItemFlagVM>(), null, null).ItemName;

    /// <summary>
    /// Throws if the user file has not been written yet.
    /// </summary>
    public JArray UserRecipes() => (JArray)JObject.Parse(File.ReadAllText(UserFile))["Recipes"];

    /// <summary>
    /// Uses the name as id, recipe name and weapon name; each piece is a slot type, a piece id and
    /// a scale.
    /// </summary>
    public static object Recipe(string name, string template, params (int Type, string Id, int Scale)[] pieces) =>
        new { RecipeId = name, RecipeName = name, WeaponName = name, WeaponTemplateId = template, Pieces = pieces.Select(p => new { PieceType = p.Type, PieceId = p.Id, Scale = p.Scale }) };

    public static void WriteRecipes(string path, params object[] recipes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The directory is created first because the Configs path may not exist yet.
        File.WriteAllText(path, JsonConvert.SerializeObject(new { SchemaVersion = 2, Recipes = recipes }));
    }

    public void Dispose()
    {
        // Teardown mirrors the constructor: the screen is finalised before the module unloads,
        // leftover inquiries and any Campaign a test set are cleared, and the console is restored
        // before the directory is deleted.
        Screen.OnFinalize();
        Module.UnloadSubModule();
        InformationManager.HideInquiry();
        Campaign.Current = null;
        Console.SetOut(_console);
        Directory.Delete(_home, true);
    }
}
