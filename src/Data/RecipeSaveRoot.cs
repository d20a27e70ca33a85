/*
 * XML root wrapper holding a file-level schema version, default 2, and the recipes written as
 * Recipes/Recipe elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using TaleWorlds.Library;

namespace SmithMod.Data
{
    [System.Serializable]
    [XmlRoot("RecipeSaveRoot")]
    public class RecipeSaveRoot
    {
        public int SchemaVersion { get; set; } = 2;
        [XmlArray("Recipes")]
        [XmlArrayItem("Recipe")]
        public List<CraftingRecipeData> Recipes { get; set; } = new List<CraftingRecipeData>();
    }
}
