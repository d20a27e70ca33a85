// Small working replacement of the UIExtenderEx library: registers a module's movie patches and
// view-model mixins, and hooks the game with Harmony to apply them while enabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using Bannerlord.UIExtenderEx.ViewModels;
using HarmonyLib;
using TaleWorlds.GauntletUI;
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx
{
    public class UIExtenderExSettings
    {
        public static UIExtenderExSettings Instance { get; } = new UIExtenderExSettings();

        /// <summary>Writes each movie, as patched, to Documents/Mount and Blade II Bannerlord/Logs/UIExtenderEx.</summary>
        public bool DumpXML { get; set; }
    }

    public class UIExtender
    {
        private const string HarmonyId = "Bannerlord.UIExtenderEx";
        private static readonly Harmony Patcher = new Harmony(HarmonyId);
        private static readonly List<UIExtender> Enabled = new List<UIExtender>();
        private static readonly ConditionalWeakTable<ViewModel, List<(UIExtender Owner, IViewModelMixin Mixin, string RefreshMethod)>> Mixins =
            new ConditionalWeakTable<ViewModel, List<(UIExtender, IViewModelMixin, string)>>();

        private readonly List<(PrefabExtensionAttribute Target, Type Patch)> _prefabs = new List<(PrefabExtensionAttribute, Type)>();
        private readonly List<(Type Mixin, Type ViewModel, string RefreshMethod)> _mixins = new List<(Type, Type, string)>();

        private UIExtender()
        {
        }

        /// <summary>
        /// The module name is ignored here and each call gives a new extender. UIExtenderEx keeps
        /// the name to tell modules' extenders apart.
        /// </summary>
        public static UIExtender Create(string moduleName) => new UIExtender();

        /// <summary>Finds the assembly's [PrefabExtension] and [ViewModelMixin] classes.</summary>
        public void Register(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                var prefab = type.GetCustomAttribute<PrefabExtensionAttribute>();
                if (prefab != null) _prefabs.Add((prefab, type));
                var mixin = type.GetCustomAttribute<ViewModelMixinAttribute>();
                if (mixin == null) continue;
                var baseType = type.BaseType;
                while (!baseType.IsGenericType || baseType.GetGenericTypeDefinition() != typeof(BaseViewModelMixin<>)) baseType = baseType.BaseType;
                _mixins.Add((type, baseType.GetGenericArguments()[0], mixin.RefreshMethodName));
            }
        }

        public void Enable()
        {
            if (Enabled.Contains(this)) return;
            Enabled.Add(this);
            Hook(AccessTools.Method(typeof(MovieLoader), nameof(MovieLoader.LoadMovieXml)), postfix: nameof(MovieLoaded));
            Hook(AccessTools.Method(typeof(ViewModel), nameof(ViewModel.GetPropertyValue)), prefix: nameof(GetPropertyValue));
            Hook(AccessTools.Method(typeof(ViewModel), nameof(ViewModel.ExecuteCommand)), prefix: nameof(ExecuteCommand));
            foreach (var (_, viewModel, refreshMethod) in _mixins)
            {
                foreach (var constructor in AccessTools.GetDeclaredConstructors(viewModel)) Hook(constructor, postfix: nameof(Constructed));
                Hook(AccessTools.Method(viewModel, refreshMethod), postfix: nameof(Refreshed));
                Hook(AccessTools.Method(viewModel, nameof(ViewModel.OnFinalize)), postfix: nameof(Finalized));
            }
        }

        /// <summary>Stops this module's patches and mixins; the hooks go when no module is enabled.</summary>
        public void Disable()
        {
            Enabled.Remove(this);
            if (Enabled.Count == 0) Patcher.UnpatchAll(HarmonyId);
        }

        private static void Hook(MethodBase original, string prefix = null, string postfix = null)
        {
            if (Harmony.GetPatchInfo(original)?.Owners.Contains(HarmonyId) == true) return;
            HarmonyMethod Handler(string name) => name == null ? null : new HarmonyMethod(AccessTools.Method(typeof(UIExtender), name));
            Patcher.Patch(original, Handler(prefix), Handler(postfix));
        }

        private static void MovieLoaded(string movieName, XmlDocument __result)
        {
            foreach (var extender in Enabled)
            {
                foreach (var (target, patchType) in extender._prefabs.Where(p => p.Target.Movie == movieName))
                {
                    Apply(__result, __result.SelectSingleNode(target.XPath), Activator.CreateInstance(patchType, true));
                }
            }
            if (!UIExtenderExSettings.Instance.DumpXML) return;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Logs", "UIExtenderEx");
            Directory.CreateDirectory(folder);
            __result.Save(Path.Combine(folder, movieName + ".xml"));
        }

        private static void Apply(XmlDocument movie, XmlNode target, object patch)
        {
            if (target == null) return;
            if (patch is PrefabExtensionSetAttributePatch setAttribute)
            {
                foreach (var attribute in setAttribute.Attributes) ((XmlElement)target).SetAttribute(attribute.Name, attribute.Value);
                return;
            }
            // Any patch that is not a set-attribute patch is treated as an insert patch here.
            // UIExtenderEx also applies other kinds, such as replace patches, which this cast does
            // not accept.
            var insert = (PrefabExtensionInsertPatch)patch;
            var content = patch.GetType().GetProperties().First(p => p.IsDefined(typeof(PrefabExtensionXmlDocumentAttribute)));
            var root = ((XmlDocument)content.GetValue(patch)).DocumentElement;
            var nodes = content.GetCustomAttribute<PrefabExtensionXmlDocumentAttribute>().RemoveRootNode
                ? root.ChildNodes.Cast<XmlNode>().ToList()
                : new List<XmlNode> { root };
            var parent = insert.Type == InsertType.Prepend ? target.ParentNode : target;
            var before = insert.Type == InsertType.Prepend
                ? target
                : target.ChildNodes.OfType<XmlElement>().ElementAtOrDefault(Math.Max(0, insert.Index));
            foreach (var node in nodes) parent.InsertBefore(movie.ImportNode(node, true), before);
        }

        private static IEnumerable<IViewModelMixin> ActiveMixins(ViewModel viewModel)
        {
            return Mixins.TryGetValue(viewModel, out var attached)
                ? attached.Where(e => Enabled.Contains(e.Owner)).Select(e => e.Mixin).ToList()
                : Enumerable.Empty<IViewModelMixin>();
        }

        private static bool GetPropertyValue(ViewModel __instance, string name, ref object __result)
        {
            foreach (var mixin in ActiveMixins(__instance))
            {
                var property = mixin.GetType().GetProperty(name);
                if (property == null || !property.IsDefined(typeof(DataSourcePropertyAttribute))) continue;
                __result = property.GetValue(mixin);
                return false;
            }
            return true;
        }

        private static bool ExecuteCommand(ViewModel __instance, string commandName, object[] parameters)
        {
            foreach (var mixin in ActiveMixins(__instance))
            {
                var method = mixin.GetType().GetMethod(commandName);
                if (method == null || !method.IsDefined(typeof(DataSourceMethodAttribute))) continue;
                method.Invoke(mixin, parameters);
                return false;
            }
            return true;
        }

        private static void Constructed(ViewModel __instance)
        {
            var attached = Mixins.GetOrCreateValue(__instance);
            foreach (var extender in Enabled)
            {
                foreach (var (mixin, viewModel, refreshMethod) in extender._mixins)
                {
                    if (!viewModel.IsInstanceOfType(__instance) || attached.Any(e => e.Mixin.GetType() == mixin)) continue;
                    attached.Add((extender, (IViewModelMixin)Activator.CreateInstance(mixin, __instance), refreshMethod));
                }
            }
        }

        private static void Refreshed(ViewModel __instance, MethodBase __originalMethod)
        {
            if (!Mixins.TryGetValue(__instance, out var attached)) return;
            foreach (var e in attached.ToList())
            {
                if (Enabled.Contains(e.Owner) && e.RefreshMethod == __originalMethod.Name) e.Mixin.OnRefresh();
            }
        }

        private static void Finalized(ViewModel __instance)
        {
            foreach (var mixin in ActiveMixins(__instance)) mixin.OnFinalize();
            Mixins.Remove(__instance);
        }
    }
}
