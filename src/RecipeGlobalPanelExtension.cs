/*
 * Adds a modal recipe-management popup to the Crafting screen by inserting a Gauntlet widget tree,
 * parsed from an inline XML string, into the children of the CraftingScreenWidget. The tree is
 * bound to the WeaponDesign data source, so its visibility, the recipe list, the enabled state of
 * its buttons and every click command are looked up by name on that view model and on its list
 * items. UIExtenderEx reads Type and Index to place the content and calls the PanelContent getter
 * to obtain it. The RecipeModeButton inserted by WeaponDesignRecipeButtonExtension binds
 * IsSelected to IsRecipePanelOpen, the same property that shows this popup.
 */
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using SmithMod.Managers;

namespace SmithMod
{
    /// <summary>
    /// The XPath picks the Children element directly under a CraftingScreenWidget in the Crafting
    /// prefab. The popup therefore becomes a sibling of the screen's own widgets, and because its
    /// root stretches to the parent on both axes, it covers the whole screen area.
    /// </summary>
    [PrefabExtension("Crafting", "descendant::CraftingScreenWidget/Children")]
    internal sealed class RecipeGlobalPanelExtension : PrefabExtensionInsertPatch
    {
        /// <summary>
        /// Child puts the content inside the matched Children element rather than replacing that
        /// element or placing the content beside it. Index then picks the position among the
        /// existing children.
        /// </summary>
        public override InsertType Type => InsertType.Child;

        /// <summary>
        /// The popup goes at position 9 among the existing children of the CraftingScreenWidget's
        /// Children element. Changing this number moves the popup relative to the screen's other
        /// widgets in that list.
        /// </summary>
        public override int Index => 9;

        /// <summary>
        /// Marks PanelContent as the property whose XML UIExtenderEx inserts. The attribute gets an
        /// explicit false here, while the two button extensions use the parameterless form.
        /// </summary>
        [PrefabExtensionXmlDocument(false)]
        public XmlDocument PanelContent
        {
            // Vertical layout inside the 520 by 660 panel, measured from the top: the title is 65
            // high at offset 5, and the divider is 26 high at offset 65, reaching 91. The list
            // area runs from 95 down to 100 above the bottom, so it is 660 - 95 - 100 = 465 high.
            // The bottom bar sits 28 above the bottom and holds 40-high buttons, so it reaches 68
            // and leaves a 32 gap under the list. The delete and close buttons sit in the top
            // corners, over the title band.
            get
            {
                // A new XmlDocument is built on every get, so each call returns its own tree and
                // nothing parsed earlier is reused.
                var doc = new XmlDocument();
                // The order of widgets in the panel matters. The full-screen overlay comes first,
                // at AlphaFactor 0.6, and invokes ExecuteCloseRecipePopup when clicked. Then come
                // the backgrounds, title, divider, list and buttons. The frame_9 border comes
                // last; it extends 20 past every edge and has DoNotAcceptEvents, so it takes no
                // clicks. On the ScrollablePanel, ClipRect and InnerPanel are paths to the Ids
                // ClipRect and RecipeListContainer, and VerticalScrollbar points to the sibling
                // VerticalScrollbar (..). The scrollbar's Handle names VerticalScrollbarHandle.
                // Renaming any of these Ids breaks those links.
                const string xml = @"
<Widget
    Id=""RecipePopupContainer""
    DataSource=""{WeaponDesign}""
    WidthSizePolicy=""StretchToParent""
    HeightSizePolicy=""StretchToParent""
    IsVisible=""@IsRecipePanelOpen"">
  <Children>

    <!-- 全屏遮罩层：原生黑色半透明遮罩，和官方弹窗参数完全一致 -->
    <Widget
        WidthSizePolicy=""StretchToParent""
        HeightSizePolicy=""StretchToParent""
        Sprite=""BlankWhiteSquare_9""
        Color=""#000000FF""
        AlphaFactor=""0.6""
        Command.Click=""ExecuteCloseRecipePopup""
        DoNotPassEventsToChildren=""false"" />

    <!-- 弹窗主面板：居中固定尺寸，复刻原生弹窗比例 -->
    <Widget
        Id=""RecipeMainPanel""
        WidthSizePolicy=""Fixed""
        HeightSizePolicy=""Fixed""
        SuggestedWidth=""520""
        SuggestedHeight=""660""
        VerticalAlignment=""Center""
        HorizontalAlignment=""Center"">
      <Children>

        <!-- 面板背景层：两层原生纹理叠加，还原官方弹窗质感 -->
        <ImageWidget
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""StretchToParent""
            Sprite=""StdAssets\Popup\canvas"" />
        <ImageWidget
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""StretchToParent""
            Sprite=""StdAssets\Popup\canvas_gradient"" />

        

        <!-- 标题文字：居中显示，使用锻造历史面板同款标题字体 -->
        <TextWidget
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""Fixed""
            SuggestedHeight=""65""
            MarginTop=""5""
            HorizontalAlignment=""Center""
            Text=""锻造配方管理""
            Brush=""Crafting.History.Title"" />

        <!-- 分割线：原生分隔装饰线，对齐官方弹窗布局 -->
        <ImageWidget
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""Fixed""
            SuggestedHeight=""26""
            MarginTop=""65""
            MarginLeft=""-10""
            MarginRight=""-10""
            Sprite=""StdAssets\Popup\divider"" />

        <!-- 列表滚动区域：带原生滚动框背景，完全复刻历史列表结构 -->
        <Widget
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""StretchToParent""
            Sprite=""scrollable_field_9""
            MarginLeft=""20""
            MarginRight=""20""
            MarginTop=""95""
            MarginBottom=""100"">
          <Children>
            <!-- 滚动面板核心控件，严格遵循原生三层结构 -->
            <ScrollablePanel
                WidthSizePolicy=""StretchToParent""
                HeightSizePolicy=""StretchToParent""
                MarginRight=""8""
                ClipRect=""ClipRect""
                AutoHideScrollBars=""true""
                InnerPanel=""ClipRect\RecipeListContainer""
                VerticalScrollbar=""..\VerticalScrollbar"">
              <Children>
                <!-- 内容裁剪容器 -->
                <Widget
                    Id=""ClipRect""
                    ClipContents=""true""
                    WidthSizePolicy=""StretchToParent""
                    HeightSizePolicy=""StretchToParent""
                    MarginLeft=""15""
                    MarginRight=""15""
                    MarginTop=""15""
                    MarginBottom=""15"">
                  <Children>
                    <!-- 配方列表容器，绑定RecipeList数据源 -->
                    <NavigatableListPanel
                        Id=""RecipeListContainer""
                        DataSource=""{RecipeList}""
                        WidthSizePolicy=""StretchToParent""
                        HeightSizePolicy=""CoverChildren""
                        StackLayout.LayoutMethod=""VerticalTopToBottom"">
                      <ItemTemplate>
                        <!-- 列表项模板：完全复刻锻造历史条目样式 -->
                        <Widget
                            WidthSizePolicy=""StretchToParent""
                            HeightSizePolicy=""Fixed""
                            MarginTop=""4""
                            MarginBottom=""4""
                            SuggestedHeight=""72"">
                          <Children>
                            <!-- 条目按钮，承载选中态与点击事件 -->
                            <!-- 命令名 ExecuteSelect 即 RecipeItemVM 的选中方法 -->
                            <ButtonWidget
                                DoNotPassEventsToChildren=""true""
                                WidthSizePolicy=""StretchToParent""
                                HeightSizePolicy=""StretchToParent""
                                Brush=""Crafting.History.Tuple""
                                Command.Click=""ExecuteSelect""
                                IsSelected=""@IsSelected"">
                              <Children>
                                <!-- 横向布局：左预览图 + 右配方名称 -->
                                <ListPanel
                                    WidthSizePolicy=""StretchToParent""
                                    HeightSizePolicy=""StretchToParent""
                                    StackLayout.LayoutMethod=""HorizontalLeftToRight"">
                                  <Children>
                                   <!-- 武器预览图外框（和原生尺寸、背景、透明度完全一致） -->
                                   <Widget
                                       WidthSizePolicy=""Fixed""
                                       HeightSizePolicy=""Fixed""
                                       SuggestedWidth=""125""
                                       SuggestedHeight=""60""
                                       VerticalAlignment=""Center""
                                       HorizontalAlignment=""Left""
                                       MarginLeft=""10""
                                       Sprite=""SPGeneral\SPRecruitment\portrait_cart""
                                       ColorFactor=""0.45"">
                                     <Children>
                                       <!-- 原生标准预览控件，直接绑定ImageIdentifier数据源 -->
                                       <ImageIdentifierWidget
                                           WidthSizePolicy=""StretchToParent""
                                           HeightSizePolicy=""StretchToParent""
                                           TextureProviderName=""@TextureProviderName""
                                           DataSource=""{Visual}""
                                           ImageId=""@Id""
                                           AdditionalArgs=""@AdditionalArgs""
                                           DoNotAcceptEvents=""true""/>
                                     </Children>
                                   </Widget>

                                    <!-- 配方名称文本 -->
                                    <TextWidget
                                        WidthSizePolicy=""StretchToParent""
                                        HeightSizePolicy=""CoverChildren""
                                        MaxHeight=""60""
                                        MarginLeft=""12""
                                        MarginRight=""12""
                                        VerticalAlignment=""Center""
                                        Brush=""Crafting.History.Tuple.Name""
                                        Text=""@Name""
                                        Brush.TextHorizontalAlignment=""Left"" />
                                  </Children>
                                </ListPanel>
                              </Children>
                            </ButtonWidget>
                          </Children>
                        </Widget>
                      </ItemTemplate>
                    </NavigatableListPanel>
                  </Children>
                </Widget>
              </Children>
            </ScrollablePanel>

            <!-- 垂直滚动条：原生标准样式，参数完全对齐官方控件 -->
            <ScrollbarWidget
                Id=""VerticalScrollbar""
                WidthSizePolicy=""Fixed""
                HeightSizePolicy=""StretchToParent""
                SuggestedWidth=""6""
                HorizontalAlignment=""Right""
                VerticalAlignment=""Center""
                MarginRight=""8""
                MarginTop=""15""
                MarginBottom=""15""
                AlignmentAxis=""Vertical""
                Handle=""VerticalScrollbarHandle""
                MaxValue=""100""
                MinValue=""0"">
              <Children>
                <!-- 滚动条轨道 -->
                <Widget
                    WidthSizePolicy=""Fixed""
                    HeightSizePolicy=""StretchToParent""
                    SuggestedWidth=""3""
                    HorizontalAlignment=""Center""
                    Sprite=""BlankWhiteSquare_9""
                    AlphaFactor=""0.2""
                    Color=""#5a4033FF"" />
                <!-- 滚动条滑块 -->
                <ImageWidget
                    Id=""VerticalScrollbarHandle""
                    WidthSizePolicy=""Fixed""
                    HeightSizePolicy=""Fixed""
                    SuggestedWidth=""6""
                    SuggestedHeight=""10""
                    HorizontalAlignment=""Center""
                    Brush=""FaceGen.Scrollbar.Handle"" />
              </Children>
            </ScrollbarWidget>
          </Children>
        </Widget>
<!-- 左上角删除按钮：仅选中配方时可用，防止误操作 -->
        <ButtonWidget
            WidthSizePolicy=""Fixed""
            HeightSizePolicy=""Fixed""
            SuggestedWidth=""80""
            SuggestedHeight=""36""
            HorizontalAlignment=""Left""
            VerticalAlignment=""Top""
            MarginLeft=""20""
            MarginTop=""18""
            Brush=""ButtonBrush3""
            Command.Click=""ExecuteDeleteSelectedRecipe""
            IsEnabled=""@HasSelectedRecipe""
            DoNotPassEventsToChildren=""true"">
          <Children>
            <TextWidget
                WidthSizePolicy=""StretchToParent""
                HeightSizePolicy=""StretchToParent""
                Text=""删除""
                Brush=""Crafting.History.Control.Button.Text"" />
          </Children>
        </ButtonWidget>

        <!-- 右上角关闭按钮：原生红色×样式，和所有官方弹窗关闭按钮一致 -->
        <ButtonWidget
            WidthSizePolicy=""Fixed""
            HeightSizePolicy=""Fixed""
            SuggestedWidth=""64""
            SuggestedHeight=""64""
            HorizontalAlignment=""Right""
            VerticalAlignment=""Top""
            MarginRight=""12""
            MarginTop=""12""
            Brush=""Popup.CloseButton""
            Command.Click=""ExecuteCloseRecipePopup""
            DoNotPassEventsToChildren=""true"" />

        <!-- 底部操作按钮栏：4个功能按钮均匀分布 -->
        <ListPanel
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""CoverChildren""
            StackLayout.LayoutMethod=""HorizontalSpaced""
            VerticalAlignment=""Bottom""
            MarginBottom=""28""
            MarginLeft=""20""
            MarginRight=""20"">
          <Children>
            <!-- 加载选中配方按钮 -->
            <ButtonWidget
                DoNotPassEventsToChildren=""true""
                WidthSizePolicy=""Fixed""
                HeightSizePolicy=""Fixed""
                SuggestedWidth=""110""
                SuggestedHeight=""40""
                Brush=""ButtonBrush1""
                Command.Click=""ExecuteLoadSelectedRecipe""
                IsEnabled=""@HasSelectedRecipe"">
              <Children>
                <TextWidget
                    WidthSizePolicy=""StretchToParent""
                    HeightSizePolicy=""StretchToParent""
                    Text=""加载""
                    Brush=""Crafting.History.Control.Button.Text"" />
              </Children>
            </ButtonWidget>

            <!-- 重命名选中配方按钮 -->
            <ButtonWidget
                DoNotPassEventsToChildren=""true""
                WidthSizePolicy=""Fixed""
                HeightSizePolicy=""Fixed""
                SuggestedWidth=""110""
                SuggestedHeight=""40""
                Brush=""ButtonBrush2""
                Command.Click=""ExecuteRenameSelectedRecipe""
                IsEnabled=""@HasSelectedRecipe"">
              <Children>
                <TextWidget
                    WidthSizePolicy=""StretchToParent""
                    HeightSizePolicy=""StretchToParent""
                    Text=""重命名""
                    Brush=""Crafting.History.Control.Button.Text"" />
              </Children>
            </ButtonWidget>

            <!-- 导入配方按钮 -->
            <ButtonWidget
                DoNotPassEventsToChildren=""true""
                WidthSizePolicy=""Fixed""
                HeightSizePolicy=""Fixed""
                SuggestedWidth=""110""
                SuggestedHeight=""40""
                Brush=""ButtonBrush2""
                Command.Click=""ExecuteImportRecipes"">
              <Children>
                <TextWidget
                    WidthSizePolicy=""StretchToParent""
                    HeightSizePolicy=""StretchToParent""
                    Text=""导入""
                    Brush=""Crafting.History.Control.Button.Text"" />
              </Children>
            </ButtonWidget>

            <!-- 导出选中配方按钮 -->
            <ButtonWidget
                DoNotPassEventsToChildren=""true""
                WidthSizePolicy=""Fixed""
                HeightSizePolicy=""Fixed""
                SuggestedWidth=""110""
                SuggestedHeight=""40""
                Brush=""ButtonBrush3""
                Command.Click=""ExecuteExportSelectedRecipe""
                IsEnabled=""@HasSelectedRecipe"">
              <Children>
                <TextWidget
                    WidthSizePolicy=""StretchToParent""
                    HeightSizePolicy=""StretchToParent""
                    Text=""导出""
                    Brush=""Crafting.History.Control.Button.Text"" />
              </Children>
            </ButtonWidget>
          </Children>
        </ListPanel>

        <!-- 外装饰边框：原生木质边框，和官方弹窗视觉完全统一 -->
        <ImageWidget
            DoNotAcceptEvents=""true""
            WidthSizePolicy=""StretchToParent""
            HeightSizePolicy=""StretchToParent""
            MarginLeft=""-20""
            MarginTop=""-20""
            MarginRight=""-20""
            MarginBottom=""-20""
            Sprite=""frame_9"" />
      </Children>
    </Widget>
  </Children>
</Widget>
";
                // LoadXml throws XmlException if the markup is malformed. Each list row is 72 high
                // plus 4 above and 4 below, 80 in all. The visible list height is 465 less the
                // ClipRect's 15 + 15 margins, which is 435, so about five and a half rows show at
                // once. Widths work the same way: 520 - 20 - 20 = 480, less 8 for the scrollbar
                // lane and 30 for the ClipRect margins, gives 442. The preview takes 125 plus a 10
                // margin, which leaves the name text 442 - 135 - 24 = 283. In the bottom bar, the
                // four 110-wide buttons use 440 of 480, and HorizontalSpaced spreads the remaining
                // 40.
                doc.LoadXml(xml);
                // Each RecipeList item needs ExecuteSelect, IsSelected, Name and a Visual object
                // that exposes TextureProviderName, Id and AdditionalArgs. The WeaponDesign source
                // needs IsRecipePanelOpen, RecipeList and HasSelectedRecipe, plus the commands
                // ExecuteCloseRecipePopup, ExecuteDeleteSelectedRecipe, ExecuteLoadSelectedRecipe,
                // ExecuteRenameSelectedRecipe, ExecuteImportRecipes and
                // ExecuteExportSelectedRecipe. Of the delete, load, rename, import and export
                // buttons, only import has no IsEnabled binding, so it stays clickable when
                // nothing is selected; the others follow HasSelectedRecipe.
                return doc;
            }
        }
    }
}
