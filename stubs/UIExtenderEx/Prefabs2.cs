// Small working replacement of the UIExtenderEx library: the kinds of movie patch.
using System.Collections.Generic;

namespace Bannerlord.UIExtenderEx.Prefabs2
{
    public enum InsertType
    {
        /// <summary>Before the target, as its sibling.</summary>
        Prepend,
        /// <summary>Among the target's children, at Index.</summary>
        Child
    }

    public abstract class PrefabExtensionInsertPatch
    {
        public abstract InsertType Type { get; }
        public virtual int Index => 0;
    }

    public abstract class PrefabExtensionSetAttributePatch
    {
        public abstract List<Attribute> Attributes { get; }
    }

    public class Attribute
    {
        public Attribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
