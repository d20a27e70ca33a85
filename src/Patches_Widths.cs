using System.Collections.Generic;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace SmithMod
{
    /// <summary>
    /// The /../.. steps select the widget that holds CraftingOrdersButton (its Children element lies
    /// between). That container is narrowed to 150 with no margin, so the added recipe button has
    /// room in the same row.
    /// </summary>
    [PrefabExtension("CraftingCategory", "descendant::ButtonWidget[@Id='CraftingOrdersButton']/../..")]
    internal sealed class OrderButtonContainerWidthPatch : PrefabExtensionSetAttributePatch
    {
        public override List<Attribute> Attributes => new List<Attribute>
        {
            new Attribute("SuggestedWidth", "150"),
            new Attribute("Margin", "0,0,0,0")
        };
    }

    [PrefabExtension("CraftingCategory", "descendant::ButtonWidget[@Id='CraftingOrdersButton']")]
    internal sealed class OrderButtonWidthPatch : PrefabExtensionSetAttributePatch
    {
        public override List<Attribute> Attributes => new List<Attribute>
        {
            new Attribute("SuggestedWidth", "150")
        };
    }

    /// <summary>
    /// Gets the same 150 width and zero margin as the orders button, keeping all mode buttons
    /// equal.
    /// </summary>
    [PrefabExtension("CraftingCategory", "descendant::ButtonWidget[@Id='CraftingFreeModeButton']")]
    internal sealed class FreeModeButtonWidthPatch : PrefabExtensionSetAttributePatch
    {
        public override List<Attribute> Attributes => new List<Attribute>
        {
            new Attribute("SuggestedWidth", "150"),
            new Attribute("Margin", "0,0,0,0")
        };
    }
}
