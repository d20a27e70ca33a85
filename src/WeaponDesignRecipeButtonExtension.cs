/*
 * Inserts a RecipeModeButton as the second child (index 1) of the ModeSelection widget on the
 * crafting category bar. It is 150 wide, matching the order and free-mode buttons, which are
 * narrowed to 150. Clicking it invokes ExecuteOpenRecipePopup. IsEnabled follows CanOpenRecipe,
 * and IsSelected follows IsRecipePanelOpen, the property that shows the recipe popup, so the
 * selected state tracks whether the popup is open.
 */
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace SmithMod
{
    [PrefabExtension("CraftingCategory", "descendant::Widget[@Id='ModeSelection']/Children")]
    internal sealed class WeaponDesignRecipeButtonExtension : PrefabExtensionInsertPatch
    {
        /// <summary>
        /// The button has no DataSource of its own, so its bindings resolve in the data context
        /// that surrounds ModeSelection.
        /// </summary>
        public override InsertType Type => InsertType.Child;
        public override int Index => 1;

        [PrefabExtensionXmlDocument]
        public XmlDocument ButtonContent
        {
            get
            {
                var doc = new XmlDocument();
                const string xml = @"
<ButtonWidget
    Id=""RecipeModeButton""
    WidthSizePolicy=""Fixed""
    SuggestedWidth=""150""
    HeightSizePolicy=""Fixed""
    SuggestedHeight=""41""
    VerticalAlignment=""Center""
    HorizontalAlignment=""Center""
    Brush=""Crafting.Order.CraftingModeButton""
    Command.Click=""ExecuteOpenRecipePopup""
    IsEnabled=""@CanOpenRecipe""
    IsSelected=""@IsRecipePanelOpen"" 
    DominantSelectedState=""true""
    UpdateChildrenStates=""true""
    DoNotPassEventsToChildren=""true""
    GamepadNavigationIndex=""1"">
  <Children>
    <TextWidget
      WidthSizePolicy=""StretchToParent""
      HeightSizePolicy=""StretchToParent""
      MarginTop=""5""
      MarginBottom=""3""
      MarginLeft=""3""
      MarginRight=""3""
      Text=""配方管理""
      Brush=""Crafting.Mode.Selection.Text""
      Brush.TextHorizontalAlignment=""Center""
      Brush.TextVerticalAlignment=""Center""/>
  </Children>
</ButtonWidget>";
                doc.LoadXml(xml);
                return doc;
            }
        }
    }
}
