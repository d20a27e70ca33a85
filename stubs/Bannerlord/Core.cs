// Plain stand-in of the game's TaleWorlds.Core, Localization, ObjectSystem and MountAndBlade types
// that the mod calls. Not the game: it holds state and does what each member's name says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public TextObject(string value = "")
        {
            _value = value ?? "";
        }

        public TextObject CopyTextObject()
        {
            var copy = new TextObject(_value);
            foreach (var variable in _variables) copy._variables[variable.Key] = variable.Value;
            return copy;
        }

        public TextObject SetTextVariable(string tag, string variable)
        {
            _variables[tag] = variable;
            return this;
        }

        /// <summary>Fills each {TAG} that has a variable; the others stay as written.</summary>
        public override string ToString()
        {
            return Regex.Replace(_value, @"\{([^{}]+)\}", m => _variables.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }
    }
}

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        protected MBObjectBase(string stringId)
        {
            StringId = stringId;
        }

        public string StringId { get; }
    }

    /// <summary>The game's objects by type and id; the game registers them as it loads its data.</summary>
    public class MBObjectManager
    {
        private readonly Dictionary<(Type, string), MBObjectBase> _objects = new Dictionary<(Type, string), MBObjectBase>();

        public static MBObjectManager Instance { get; } = new MBObjectManager();

        public T RegisterObject<T>(T obj) where T : MBObjectBase
        {
            _objects[(typeof(T), obj.StringId)] = obj;
            return obj;
        }

        public T GetObject<T>(string objectId) where T : MBObjectBase
        {
            return _objects.TryGetValue((typeof(T), objectId), out var obj) ? (T)obj : null;
        }
    }
}

namespace TaleWorlds.Core
{
    public class Game
    {
    }

    public interface IGameStarter
    {
    }

    public class ItemObject
    {
    }

    public class ItemModifier
    {
        public TextObject Name { get; set; }
    }

    public class CraftingPiece : MBObjectBase
    {
        public enum PieceTypes
        {
            Blade = 0,
            Guard = 1,
            Handle = 2,
            Pommel = 3
        }

        public CraftingPiece(string stringId, PieceTypes pieceType) : base(stringId)
        {
            PieceType = pieceType;
        }

        public PieceTypes PieceType { get; }
    }

    /// <summary>A weapon type and the pieces a smith can choose for it.</summary>
    public class CraftingTemplate : MBObjectBase
    {
        public CraftingTemplate(string stringId, params CraftingPiece[] pieces) : base(stringId)
        {
            Pieces = pieces;
        }

        public IReadOnlyList<CraftingPiece> Pieces { get; }

        public bool IsPieceTypeUsable(CraftingPiece.PieceTypes pieceType) => Pieces.Any(p => p.PieceType == pieceType);
    }

    public class WeaponDesignElement
    {
        private WeaponDesignElement(CraftingPiece craftingPiece, int scalePercentage)
        {
            CraftingPiece = craftingPiece;
            ScalePercentage = scalePercentage;
        }

        public CraftingPiece CraftingPiece { get; }
        public int ScalePercentage { get; }

        public static WeaponDesignElement CreateUsablePiece(CraftingPiece piece, int scalePercentage = 100)
        {
            return new WeaponDesignElement(piece, scalePercentage);
        }
    }

    public class WeaponDesign
    {
        public WeaponDesign(CraftingTemplate template, TextObject weaponName, WeaponDesignElement[] usedPieces, string identifier)
        {
            Template = template;
            WeaponName = weaponName;
            UsedPieces = usedPieces;
            Identifier = identifier;
        }

        public CraftingTemplate Template { get; }
        public TextObject WeaponName { get; }
        /// <summary>Indexed by piece type; a slot the template cannot use is null.</summary>
        public WeaponDesignElement[] UsedPieces { get; }
        public string Identifier { get; }
    }

    /// <summary>The smithing session: the template being crafted.</summary>
    public class Crafting
    {
        public Crafting(CraftingTemplate template)
        {
            CurrentCraftingTemplate = template;
        }

        public CraftingTemplate CurrentCraftingTemplate { get; set; }
    }
}

namespace TaleWorlds.Core.ViewModelCollection
{
    public class ItemFlagVM : ViewModel
    {
    }

    /// <summary>What an image widget binds to draw a weapon design: its pieces and scales, and its template.</summary>
    public class ImageIdentifierVM : ViewModel
    {
        public ImageIdentifierVM(WeaponDesign design)
        {
            TextureProviderName = "CraftedWeaponTextureProvider";
            Id = design == null ? "" : string.Join(";", design.UsedPieces.Where(e => e != null).Select(e => e.CraftingPiece.StringId + ":" + e.ScalePercentage));
            AdditionalArgs = design?.Template.StringId ?? "";
        }

        public string TextureProviderName { get; }
        public string Id { get; }
        public string AdditionalArgs { get; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    /// <summary>A module's entry class. The public calls are the game's way of making the protected ones.</summary>
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad()
        {
        }

        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }

        protected virtual void OnSubModuleUnloaded()
        {
        }

        public void LoadSubModule() => OnSubModuleLoad();

        public void StartGame(Game game, IGameStarter gameStarter) => OnGameStart(game, gameStarter);

        public void UnloadSubModule() => OnSubModuleUnloaded();
    }
}
