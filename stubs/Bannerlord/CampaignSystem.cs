// Plain stand-in of the game's campaign and crafting screen types that the mod calls. Not the
// game: it holds state and does what each member's name says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CraftingSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign
    {
        private readonly List<object> _behaviors;

        public Campaign(params object[] behaviors)
        {
            _behaviors = behaviors.ToList();
        }

        /// <summary>The running campaign, set when one starts.</summary>
        public static Campaign Current { get; set; }

        public T GetCampaignBehavior<T>() => _behaviors.OfType<T>().FirstOrDefault();
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    public interface ICraftingCampaignBehavior
    {
        ItemModifier GetCurrentItemModifier();
    }

    public class CraftingCampaignBehavior : ICraftingCampaignBehavior
    {
        /// <summary>The quality the smith's last craft turned out with; null for none.</summary>
        public ItemModifier CurrentItemModifier { get; set; }

        public ItemModifier GetCurrentItemModifier() => CurrentItemModifier;
    }
}

namespace TaleWorlds.CampaignSystem.CraftingSystem
{
    public class CraftingOrder
    {
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Inventory
{
    public class ItemCollectionElementViewModel : ViewModel
    {
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting
{
    public class CraftingSecondaryUsageItemVM : ViewModel
    {
    }

    public class WeaponDesignResultPropertyItemVM : ViewModel
    {
    }

    /// <summary>The crafting screen's data source.</summary>
    public class CraftingVM : ViewModel
    {
        public CraftingVM(Crafting crafting)
        {
            WeaponDesign = new WeaponDesignVM(crafting);
        }

        public WeaponDesignVM WeaponDesign { get; }

        public override void OnFinalize()
        {
            base.OnFinalize();
            WeaponDesign.OnFinalize();
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign
{
    public class CraftingPieceVM : ViewModel
    {
        public CraftingPieceVM(WeaponDesignElement craftingPiece)
        {
            CraftingPiece = craftingPiece;
        }

        public WeaponDesignElement CraftingPiece { get; }
    }

    public class WeaponDesignSelectorVM : ViewModel
    {
        private readonly Action<WeaponDesignSelectorVM> _onSelection;
        private string _name;
        private bool _isSelected;

        public WeaponDesignSelectorVM(TaleWorlds.Core.WeaponDesign design, Action<WeaponDesignSelectorVM> onSelection)
        {
            _onSelection = onSelection;
            _name = design?.WeaponName.ToString();
            Visual = new ImageIdentifierVM(design);
        }

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public ImageIdentifierVM Visual { get; }

        public void ExecuteSelect() => _onSelection?.Invoke(this);
    }

    /// <summary>
    /// The weapon being designed: its template (in the crafting session), one piece per slot and
    /// each slot's size as an offset from 100.
    /// </summary>
    public class WeaponDesignVM : ViewModel
    {
        private readonly Crafting _crafting;
        private string _itemName = "";
        private CraftingPieceVM _selectedBladePiece;
        private CraftingPieceVM _selectedGuardPiece;
        private CraftingPieceVM _selectedHandlePiece;
        private CraftingPieceVM _selectedPommelPiece;
        private readonly int[] _sizes = new int[4];
        private bool _isInFreeMode = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WeaponDesignVM(Crafting crafting)
        {
            _crafting = crafting;
            ChangeTemplate(crafting.CurrentCraftingTemplate);
        }

        public bool IsInFreeMode
        {
            get => _isInFreeMode;
            set { if (_isInFreeMode != value) { _isInFreeMode = value; OnPropertyChanged(nameof(IsInFreeMode)); } }
        }

        public string CurrentCraftedWeaponTemplateId => _crafting.CurrentCraftingTemplate?.StringId;

        public string ItemName
        {
            get => _itemName;
            set { if (_itemName != value) { _itemName = value; OnPropertyChanged(nameof(ItemName)); } }
        }

        public int BladeSize => _sizes[(int)CraftingPiece.PieceTypes.Blade];
        public int GuardSize => _sizes[(int)CraftingPiece.PieceTypes.Guard];
        public int HandleSize => _sizes[(int)CraftingPiece.PieceTypes.Handle];
        public int PommelSize => _sizes[(int)CraftingPiece.PieceTypes.Pommel];

        public CraftingPieceVM GetSelectedPiece(CraftingPiece.PieceTypes pieceType) => Slot(pieceType);

        /// <summary>Switches to another template with its first piece in each slot it uses, at native size.</summary>
        public void ChangeTemplate(CraftingTemplate template)
        {
            _crafting.CurrentCraftingTemplate = template;
            foreach (CraftingPiece.PieceTypes pieceType in Enum.GetValues(typeof(CraftingPiece.PieceTypes)))
            {
                var first = template.Pieces.FirstOrDefault(p => p.PieceType == pieceType);
                Slot(pieceType) = first == null ? null : new CraftingPieceVM(WeaponDesignElement.CreateUsablePiece(first));
                _sizes[(int)pieceType] = 0;
            }
        }

        /// <summary>Puts the piece in its slot; false when the current template does not offer it.</summary>
        public bool SwitchToPiece(CraftingPiece piece)
        {
            if (!_crafting.CurrentCraftingTemplate.Pieces.Contains(piece)) return false;
            Slot(piece.PieceType) = new CraftingPieceVM(WeaponDesignElement.CreateUsablePiece(piece));
            return true;
        }

        public void SetPieceSize(CraftingPiece.PieceTypes pieceType, int size) => _sizes[(int)pieceType] = size;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RefreshValues()
        {
            base.RefreshValues();
            OnPropertyChanged(nameof(CurrentCraftedWeaponTemplateId));
            OnPropertyChanged(nameof(ItemName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnFinalize()
        {
            base.OnFinalize();
        }

        /// <summary>
        /// Replaces the template, every slot and every size with the given pieces and lengths
        /// (percentages). Without forceChangeTemplate, a design for another template is refused.
        /// </summary>
        private void SetDesignManually(CraftingTemplate craftingTemplate, (CraftingPiece, int)[] pieces, bool forceChangeTemplate)
        {
            if (!forceChangeTemplate && craftingTemplate != _crafting.CurrentCraftingTemplate) return;
            _crafting.CurrentCraftingTemplate = craftingTemplate;
            foreach (CraftingPiece.PieceTypes pieceType in Enum.GetValues(typeof(CraftingPiece.PieceTypes)))
            {
                Slot(pieceType) = null;
                _sizes[(int)pieceType] = 0;
            }
            foreach (var (piece, length) in pieces)
            {
                Slot(piece.PieceType) = new CraftingPieceVM(WeaponDesignElement.CreateUsablePiece(piece, length));
                _sizes[(int)piece.PieceType] = length - 100;
            }
        }

        private ref CraftingPieceVM Slot(CraftingPiece.PieceTypes pieceType)
        {
            switch (pieceType)
            {
                case CraftingPiece.PieceTypes.Blade: return ref _selectedBladePiece;
                case CraftingPiece.PieceTypes.Guard: return ref _selectedGuardPiece;
                case CraftingPiece.PieceTypes.Handle: return ref _selectedHandlePiece;
                default: return ref _selectedPommelPiece;
            }
        }
    }

    /// <summary>The popup that shows a weapon just crafted.</summary>
    public class WeaponDesignResultPopupVM : ViewModel
    {
        private readonly ICraftingCampaignBehavior _craftingBehavior;

        /// <summary>
        /// This stub keeps only the item name. The game's result popup also builds its display from
        /// the crafted item, the order and the other arguments, which are all ignored here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WeaponDesignResultPopupVM(ItemObject craftedItem, TextObject itemName, Action onFinalize, Crafting crafting,
            CraftingOrder completedOrder, ItemCollectionElementViewModel item, MBBindingList<ItemFlagVM> weaponFlagIconsList,
            Func<CraftingSecondaryUsageItemVM, MBBindingList<WeaponDesignResultPropertyItemVM>> onGetPropertiesForUsage,
            Action<CraftingSecondaryUsageItemVM> onUsageSelected)
        {
            _craftingBehavior = Campaign.Current?.GetCampaignBehavior<ICraftingCampaignBehavior>();
            ItemName = itemName.ToString();
        }

        public string ItemName { get; set; }
    }
}

namespace TaleWorlds.GauntletUI
{
    using System.Xml;

    /// <summary>Where the game gets a movie's XML by name before it builds the screen from it.</summary>
    public static class MovieLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument LoadMovieXml(string movieName)
        {
            using (var stream = typeof(MovieLoader).Assembly.GetManifestResourceStream("Movies." + movieName + ".xml"))
            {
                if (stream == null) throw new ArgumentException("No movie named " + movieName);
                var movie = new XmlDocument();
                movie.Load(stream);
                return movie;
            }
        }
    }
}
