// The one short example that does the game's part, which is not here (stubs/ stands in for it): it
// loads the module from its SubModule.xml as the game does, starts a game, registers the crafting
// data, opens the crafting screen in free mode and drives it from commands typed one a line.
// Usage: dotnet run --project example [gameRoot]
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

// Without an argument, the game root is the first folder, going up from the build output, that
// holds Modules/SmithMod.
var gameRoot = args.Length > 0 ? Path.GetFullPath(args[0]) : FindRepositoryRoot();
// Set before the module loads, so everything after sees the chosen game root.
BasePath.Name = gameRoot;
var moduleFolder = Path.Combine(gameRoot, "Modules", "SmithMod");
// Reads DLLName and SubModuleClassType from the first SubModule element. A missing element or
// value attribute stops the program through the null-forgiving operators.
var subModule = XDocument.Load(Path.Combine(moduleFolder, "SubModule.xml")).Descendants("SubModule").First();
string Value(string name) => subModule.Element(name)!.Attribute("value")!.Value;
var assembly = Assembly.LoadFrom(Path.Combine(moduleFolder, "bin", "Win64_Shipping_Client", Value("DLLName")));
// Passing true to GetType makes a missing class throw here instead of returning null.
var module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(Value("SubModuleClassType"), true)!)!;
module.LoadSubModule();
// The campaign is set up after StartGame and before any crafting popup. The popup finds the
// behaviour through GetCampaignBehavior<ICraftingCampaignBehavior>, and OfType matches
// CraftingCampaignBehavior because it implements that interface.
module.StartGame(new Game(), null!);
Campaign.Current = new Campaign(new CraftingCampaignBehavior { CurrentItemModifier = new ItemModifier { Name = new TextObject("Fine {ITEMNAME}") } });

// Must run before the GetObject call below, which looks up the OneHandedSword template among the
// registered objects.
CraftingData.Register();
var crafting = new Crafting(MBObjectManager.Instance.GetObject<CraftingTemplate>("OneHandedSword"));
var craftingScreen = new CraftingVM(crafting);
var design = craftingScreen.WeaponDesign;
// CraftingScreen loads both movies in its constructor, so the view model must already exist.
var screen = new CraftingScreen(craftingScreen);
screen.Print();

string? line;
// Reads until end of input or a line that is just "quit".
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // "size blade 10" gives words[0] "size", rest "blade 10" and parts ["blade", "10"], so
    // SetPieceSize(Blade, 10) runs. Enum.Parse ignores case, so "blade" matches Blade.
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1].Trim() : "";
    var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A non-number, an unknown piece type or a missing second word is reported and the loop goes
    // on; any other exception ends the program.
    try
    {
        switch (words[0])
        {
            case "click": screen.Click(rest); break;
            case "select": screen.Select(int.Parse(rest)); break;
            case "yes": Answer(true, null); break;
            case "no": Answer(false, null); break;
            case "text": Answer(true, rest); break;
            case "template":
                var template = MBObjectManager.Instance.GetObject<CraftingTemplate>(rest);
                if (template == null) Console.WriteLine($"No template {rest}.");
                else design.ChangeTemplate(template);
                break;
            case "piece":
                var piece = MBObjectManager.Instance.GetObject<CraftingPiece>(parts[1]);
                // The message covers three cases: an unknown id, a piece of another type, and a
                // piece the current template does not offer (SwitchToPiece returns false).
                if (piece?.PieceType != Enum.Parse<CraftingPiece.PieceTypes>(parts[0], true) || !design.SwitchToPiece(piece))
                    Console.WriteLine($"The template has no {parts[0]} {parts[1]}.");
                break;
            case "size": design.SetPieceSize(Enum.Parse<CraftingPiece.PieceTypes>(parts[0], true), int.Parse(parts[1])); break;
            case "name": design.ItemName = rest; break;
            case "mode": design.IsInFreeMode = rest == "free"; break;
            case "craft":
                // Only the item name and the crafting session carry real values; the popup builds
                // its ItemName from the TextObject passed in.
                var popup = new WeaponDesignResultPopupVM(new ItemObject(), new TextObject(design.ItemName), null!, crafting, null!, null!,
                    new MBBindingList<ItemFlagVM>(), null!, null!);
                Console.WriteLine($"crafted: {popup.ItemName}");
                break;
            default:
                Console.WriteLine("commands: click X, select N, yes, no, text TEXT, template ID, piece TYPE ID, size TYPE N, name TEXT, mode free|order, craft, quit");
                break;
        }
        // Runs only after commands that change the design, so whatever is hooked on RefreshValues
        // sees each such change.
        if (words[0] is "template" or "piece" or "size" or "name" or "mode") design.RefreshValues();
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
    {
        Console.WriteLine($"Cannot read \"{line}\": {e.Message}");
    }
    // The screen is printed after every line, including lines that failed.
    screen.Print();
}
// The view model is finalized before the module unloads.
craftingScreen.OnFinalize();
module.UnloadSubModule();

// Both pending inquiries are read before HideInquiry clears them. A callback that shows a new
// inquiry therefore leaves it pending for the next answer.
static void Answer(bool yes, string? text)
{
    var inquiry = InformationManager.PendingInquiry;
    var textInquiry = InformationManager.PendingTextInquiry;
    InformationManager.HideInquiry();
    // A pending text inquiry takes precedence over a plain one. "yes" with no text passes the
    // inquiry's default input text.
    if (textInquiry != null)
    {
        if (yes) textInquiry.AffirmativeAction?.Invoke(text ?? textInquiry.DefaultInputText);
        else textInquiry.NegativeAction?.Invoke();
    }
    else if (inquiry != null) (yes ? inquiry.AffirmativeAction : inquiry.NegativeAction)?.Invoke();
    else Console.WriteLine("No inquiry is pending.");
}

// Climbs from the build output folder through its parents until one contains Modules/SmithMod.
static string FindRepositoryRoot()
{
    var folder = new DirectoryInfo(AppContext.BaseDirectory);
    while (!Directory.Exists(Path.Combine(folder.FullName, "Modules", "SmithMod"))) folder = folder.Parent!;
    return folder.FullName;
}
