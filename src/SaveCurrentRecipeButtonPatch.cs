/*
 * Adds a full-width, 38-high button to the Crafting screen that is bound to the WeaponDesign data
 * source and invokes ExecuteSaveCurrentRecipe on it when clicked. IsEnabled is fixed to true, so
 * the button is always clickable.
 */
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;

namespace SmithMod
{
    [PrefabExtension("Crafting", "descendant::Widget[@Id='MainActionParent']")]
    internal sealed class SaveCurrentRecipeButtonPatch : PrefabExtensionInsertPatch
    {
        /// <summary>
        /// Prepend places the button ahead of the matched MainActionParent widget rather than
        /// inside it. MarginBottom 8 leaves a gap between the button and the widget after it.
        /// </summary>
        public override InsertType Type => InsertType.Prepend;
        public override int Index => 8;

        [PrefabExtensionXmlDocument]
        public XmlDocument ButtonContent
        {
            get
            {
                var doc = new XmlDocument();
                const string xml = @"
<ButtonWidget
    Id=""SaveCurrentRecipeButton""
    WidthSizePolicy=""StretchToParent""
    HeightSizePolicy=""Fixed""
    SuggestedHeight=""38""
    MarginBottom=""8""
    Brush=""ButtonBrush1""
    DataSource=""{WeaponDesign}""
    Command.Click=""ExecuteSaveCurrentRecipe""
    IsEnabled=""true""
    DoNotPassEventsToChildren=""true""
    UpdateChildrenStates=""true"">
  <Children>
    <TextWidget
      WidthSizePolicy=""StretchToParent""
      HeightSizePolicy=""StretchToParent""
      Text=""保存当前配方""
      Brush=""Crafting.History.Control.Button.Text""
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
