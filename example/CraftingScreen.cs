// Stand-in for the game's crafting screen: it holds the "Crafting" and "CraftingCategory" movies as the
// game's loader gives them, each with its root data source, shows what a player would see, and runs a
// click through the data source's by-name lookup.
using System.Collections;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.GauntletUI;
using TaleWorlds.Library;

internal sealed class CraftingScreen
{
    /// <summary>
    /// Each movie is paired with the view model its root element binds to. Find and Buttons walk
    /// this list in order, so when an Id or command appears in both movies, the Crafting movie
    /// wins.
    /// </summary>
    private readonly List<(XElement Movie, object Root)> _movies;
    private readonly WeaponDesignVM _design;

    public CraftingScreen(CraftingVM crafting)
    {
        _design = crafting.WeaponDesign;
        // Loading through MovieLoader.LoadMovieXml, rather than reading the files, lets a postfix
        // on that method (UIExtender hooks one) patch the XML before it is parsed here.
        _movies = [(Load("Crafting"), crafting), (Load("CraftingCategory"), crafting.WeaponDesign)];
    }

    /// <summary>
    /// The XmlDocument is turned into an XDocument by reparsing its OuterXml. An unknown movie name
    /// throws from LoadMovieXml before this line gets a document.
    /// </summary>
    private static XElement Load(string movieName) => XDocument.Parse(MovieLoader.LoadMovieXml(movieName).OuterXml).Root!;

    /// <summary>The element's data source: the root's, changed by each DataSource="{Name}" from below top down to the element.</summary>
    private static object? ContextOf(XElement element, object? root, XElement? top = null)
    {
        // AncestorsAndSelf runs from the element upward, and TakeWhile stops just below top.
        // Reverse then applies the DataSource attributes outermost first. For example, an outer
        // "{WeaponDesign}" and an inner "{RecipeList}" give root.WeaponDesign.RecipeList. Once a
        // step yields null or a non-ViewModel, the result stays null.
        foreach (var e in element.AncestorsAndSelf().TakeWhile(e => e != top).Reverse())
        {
            var source = (string?)e.Attribute("DataSource");
            // Only the braces are stripped, so "{RecipeList}" becomes the property name
            // "RecipeList".
            if (source != null) root = (root as ViewModel)?.GetPropertyValue(source.Trim('{', '}'));
        }
        return root;
    }

    /// <summary>An attribute's value: "@Name" reads Name from the element's data source.</summary>
    private static object? Bound(XElement element, string attribute, object? root, XElement? top = null)
    {
        var value = (string?)element.Attribute(attribute);
        // Only values starting with '@' are looked up: "@IsEnabled" reads IsEnabled from the
        // element's own context. Any other value comes back as its literal string, and a missing
        // attribute gives null.
        return value != null && value.StartsWith('@') ? (ContextOf(element, root, top) as ViewModel)?.GetPropertyValue(value[1..]) : value;
    }

    /// <summary>
    /// Null and any other value count as not false, so an element with no IsVisible or IsEnabled
    /// attribute is treated as visible and enabled.
    /// </summary>
    private static bool IsFalse(object? value) => value is false || value as string == "false";

    /// <summary>
    /// A button is visible only if neither it nor any ancestor binds IsVisible to false. Each
    /// ancestor's binding is resolved in that ancestor's own context.
    /// </summary>
    private static bool Visible(XElement element, object root) =>
        element.AncestorsAndSelf().All(e => !IsFalse(Bound(e, "IsVisible", root)));

    /// <summary>
    /// Buttons inside an ItemTemplate are left out because their bindings need a list entry, not
    /// the movie's root, as the data source. Select and Print handle those.
    /// </summary>
    private IEnumerable<(XElement Button, object Root)> Buttons() =>
        _movies.SelectMany(m => m.Movie.Descendants("ButtonWidget")
            .Where(b => b.Attribute("Command.Click") != null && !b.Ancestors("ItemTemplate").Any() && Visible(b, m.Root))
            .Select(b => (b, m.Root)));

    /// <summary>The first element of either movie whose attribute has the value, with that movie's root data source.</summary>
    private (XElement Element, object Root) Find(string attribute, string value) =>
        _movies.SelectMany(m => m.Movie.Descendants().Where(e => (string?)e.Attribute(attribute) == value).Select(e => (e, m.Root))).FirstOrDefault();

    /// <summary>
    /// Gives (null, null) when neither movie binds a DataSource to RecipeList.
    /// </summary>
    private (XElement List, object Root) RecipeList() => Find("DataSource", "{RecipeList}");

    /// <summary>
    /// A null or non-enumerable data source gives an empty list, so callers need no null check.
    /// </summary>
    private static List<ViewModel> Entries(XElement list, object root) =>
        (ContextOf(list, root) as IEnumerable)?.Cast<ViewModel>().ToList() ?? [];

    public void Click(string name)
    {
        // A button matches on either its Id or its Command.Click name, and only the first visible
        // match is used. The command runs on the button's own context, which may be a nested view
        // model rather than the movie root.
        var (button, root) = Buttons().FirstOrDefault(b => (string?)b.Button.Attribute("Id") == name || (string?)b.Button.Attribute("Command.Click") == name);
        if (button == null)
            Console.WriteLine($"No button {name} on the screen.");
        else if (IsFalse(Bound(button, "IsEnabled", root)))
            Console.WriteLine($"{name} is disabled.");
        else
            ((ViewModel)ContextOf(button, root)!).ExecuteCommand(button.Attribute("Command.Click")!.Value);
    }

    /// <summary>Clicks entry N of the recipe list through the item template's Command.Click.</summary>
    public void Select(int index)
    {
        var (list, root) = RecipeList();
        // A hidden or missing list counts as empty, so every index is reported as absent.
        var entries = list == null || !Visible(list, root) ? [] : Entries(list, root);
        if (index < 0 || index >= entries.Count)
        {
            Console.WriteLine($"No entry {index} in the recipe list on the screen.");
            return;
        }
        // The first element with a Command.Click inside the template is the entry's click target.
        // Its context starts from the chosen entry, with the template as the top, so DataSource
        // attributes inside the template resolve against that entry.
        var template = list!.Element("ItemTemplate")!;
        var click = template.Descendants().First(e => e.Attribute("Command.Click") != null);
        ((ViewModel)ContextOf(click, entries[index], template)!).ExecuteCommand(click.Attribute("Command.Click")!.Value);
    }

    public void Print()
    {
        Console.WriteLine("---- screen ----");
        foreach (var (button, root) in Buttons())
        {
            // Shows the bound Text of the first TextWidget inside the button. A button without one
            // prints empty quotes.
            var text = button.Descendants("TextWidget").Select(t => Bound(t, "Text", root)).FirstOrDefault();
            var state = IsFalse(Bound(button, "IsEnabled", root)) ? "disabled" : "enabled";
            Console.WriteLine($"button {(string?)button.Attribute("Id") ?? "-"} \"{text}\" {button.Attribute("Command.Click")!.Value} {state}");
        }
        var (popup, popupRoot) = Find("Id", "RecipePopupContainer");
        Console.WriteLine($"RecipePopupContainer: {(popup != null && Visible(popup, popupRoot) ? "visible" : "hidden")}");
        var (list, listRoot) = RecipeList();
        if (list != null)
        {
            var template = list.Element("ItemTemplate")!;
            var entries = Entries(list, listRoot);
            for (int i = 0; i < entries.Count; i++)
            {
                // Joins, with spaces, every bound value of the attribute found in the template. A
                // bool prints as "True", so an entry counts as selected only when exactly one
                // IsSelected binding exists and gives true.
                string Show(string attribute) => string.Join(" ", template.Descendants().Where(e => e.Attribute(attribute) != null).Select(e => Bound(e, attribute, entries[i], template)));
                Console.WriteLine($"recipe [{i}] {Show("Text")}{(Show("IsSelected") == "True" ? " (selected)" : "")}");
            }
        }
        // This array is indexed by (int)type below, so its order must match the PieceTypes values:
        // Blade, Guard, Handle, Pommel.
        int[] sizes = [_design.BladeSize, _design.GuardSize, _design.HandleSize, _design.PommelSize];
        Console.WriteLine($"design {_design.CurrentCraftedWeaponTemplateId} \"{_design.ItemName}\"");
        foreach (var type in Enum.GetValues<CraftingPiece.PieceTypes>())
            Console.WriteLine($"  {type}: {_design.GetSelectedPiece(type)?.CraftingPiece.CraftingPiece.StringId ?? "-"} size {sizes[(int)type]}");
        // Inquiries are only printed here; Program's yes, no and text commands answer them.
        if (InformationManager.PendingInquiry is { } inquiry)
            Console.WriteLine($"inquiry {inquiry.TitleText}: {inquiry.Text} (yes/no)");
        if (InformationManager.PendingTextInquiry is { } textInquiry)
            Console.WriteLine($"inquiry {textInquiry.TitleText}: {textInquiry.Text} [{textInquiry.DefaultInputText}] (text TEXT/yes/no)");
    }
}
