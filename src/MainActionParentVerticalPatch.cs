/*
 * Sets StackLayout.LayoutMethod on the Crafting screen's MainActionParent widget to
 * VerticalTopToBottom, so its children stack vertically from the top.
 */
using System.Collections.Generic;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace SmithMod
{
    [PrefabExtension("Crafting", "descendant::Widget[@Id='MainActionParent']")]
    internal sealed class MainActionParentVerticalPatch : PrefabExtensionSetAttributePatch
    {
        public override List<Attribute> Attributes => new List<Attribute>
        {
            new Attribute("StackLayout.LayoutMethod", "VerticalTopToBottom")
        };
    }
}
