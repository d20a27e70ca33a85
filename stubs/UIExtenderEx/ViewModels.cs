// Small working replacement of the UIExtenderEx library: the base of a view-model mixin.
namespace Bannerlord.UIExtenderEx.ViewModels
{
    public interface IViewModelMixin
    {
        void OnRefresh();
        void OnFinalize();
    }

    /// <summary>Extra members for a game view model; the view model's by-name lookups reach its data source members.</summary>
    public abstract class BaseViewModelMixin<TViewModel> : IViewModelMixin where TViewModel : TaleWorlds.Library.ViewModel
    {
        protected BaseViewModelMixin(TViewModel vm)
        {
            ViewModel = vm;
        }

        protected TViewModel ViewModel { get; }

        public virtual void OnRefresh()
        {
        }

        public virtual void OnFinalize()
        {
        }

        /// <summary>Notifies as the view model, so the screen's bindings on it update.</summary>
        protected void OnPropertyChanged(string propertyName) => ViewModel?.OnPropertyChanged(propertyName);
    }
}
