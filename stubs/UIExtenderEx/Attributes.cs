// Small working replacement of the UIExtenderEx library: the attributes that mark what a module registers.
using System;

namespace Bannerlord.UIExtenderEx.Attributes
{
    /// <summary>Marks a patch of the movie with this name, applied at the node that the XPath selects.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrefabExtensionAttribute : Attribute
    {
        public PrefabExtensionAttribute(string movie, string xpath)
        {
            Movie = movie;
            XPath = xpath;
        }

        public string Movie { get; }
        public string XPath { get; }
    }

    /// <summary>Marks the property that gives an insert patch's content. removeRootNode inserts the root element's children instead of the root.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrefabExtensionXmlDocumentAttribute : Attribute
    {
        public PrefabExtensionXmlDocumentAttribute(bool removeRootNode = false)
        {
            RemoveRootNode = removeRootNode;
        }

        public bool RemoveRootNode { get; }
    }

    /// <summary>Marks a mixin; its OnRefresh runs after the view model's method of this name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewModelMixinAttribute : Attribute
    {
        public ViewModelMixinAttribute(string refreshMethodName)
        {
            RefreshMethodName = refreshMethodName;
        }

        public string RefreshMethodName { get; }
    }
}
