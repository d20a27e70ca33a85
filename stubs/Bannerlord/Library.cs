// Plain stand-in of the game's TaleWorlds.Library types that the mod calls. Not the game: it holds
// state and does what each member's name says.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TaleWorlds.Library
{
    /// <summary>The game root folder, set by whoever plays the game.</summary>
    public static class BasePath
    {
        public static string Name { get; set; } = "";
    }

    public struct Color
    {
        public uint Value { get; private set; }

        public static Color FromUint(uint value) => new Color { Value = value };
    }

    public static class Colors
    {
        public static readonly Color Green = Color.FromUint(0xFF00FF00u);
        public static readonly Color Red = Color.FromUint(0xFFFF0000u);
        public static readonly Color Yellow = Color.FromUint(0xFFFFFF00u);
    }

    public static class Debug
    {
        public enum DebugColor { White, Red, Green }

        /// <summary>Writes to the log, which is standard error here.</summary>
        public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class InformationMessage
    {
        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }

        public string Information { get; }
        public Color Color { get; }
    }

    /// <summary>
    /// This stub keeps only the title, text and the two actions. The game's InquiryData also keeps
    /// the option flags and button texts for the popup.
    /// </summary>
    public class InquiryData
    {
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public Action AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    public class TextInquiryData
    {
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction,
            bool shouldInputBeObfuscated, Func<string, Tuple<bool, string>> textCondition, string soundEventPath,
            string defaultInputText)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
            DefaultInputText = defaultInputText;
        }

        public string TitleText { get; }
        public string Text { get; }
        public Action<string> AffirmativeAction { get; }
        public Action NegativeAction { get; }
        public string DefaultInputText { get; }
    }

    /// <summary>
    /// Messages print to the console as they come. An inquiry stays pending until whoever plays the
    /// game answers it through its own callbacks and hides it.
    /// </summary>
    public static class InformationManager
    {
        public static InquiryData PendingInquiry { get; private set; }
        public static TextInquiryData PendingTextInquiry { get; private set; }

        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);

        public static void ShowInquiry(InquiryData data) => PendingInquiry = data;

        public static void ShowTextInquiry(TextInquiryData data) => PendingTextInquiry = data;

        public static void HideInquiry()
        {
            PendingInquiry = null;
            PendingTextInquiry = null;
        }
    }

    /// <summary>
    /// In this stub, adding or removing items raises no change notification, unlike the game's
    /// MBBindingList, which has a ListChanged event.
    /// </summary>
    public class MBBindingList<T> : Collection<T>
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataSourcePropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DataSourceMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// A screen reads a property and runs a command of its data source by name.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void RefreshValues()
        {
        }

        public virtual void OnFinalize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetPropertyValue(string name) => GetType().GetProperty(name)?.GetValue(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCommand(string commandName, params object[] parameters)
        {
            GetType().GetMethod(commandName)?.Invoke(this, parameters);
        }
    }
}
