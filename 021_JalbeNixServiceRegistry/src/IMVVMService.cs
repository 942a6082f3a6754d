/*
 * Maps WPF views to view models and shows, hides and tracks them. A view type is registered
 * against a view model type or instance, and the registration yields a WindowHandle or a mapping.
 * Show and hide calls then take either that handle or the view model. ViewModelRegistered and
 * ViewModelUnregistered track the set of live view models.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using TubeContracts.MVVM;

namespace JalbeNix.ServiceRegistry
{
    public interface IMVVMService
    {
        event Action<IViewModelBase> ViewModelRegistered;

        event Action<IViewModelBase> ViewModelUnregistered;

        /// <summary>
        /// T must be a FrameworkElement implementing IViewBase with a parameterless constructor, so
        /// the service can create the view itself; the view model comes from the caller.
        /// </summary>
        void RegisterViewableContentWithConcreteVM<T>(IViewModelBase vm) where T : System.Windows.FrameworkElement, IViewBase, new();

        /// <summary>
        /// Both the view and the view model are creatable with new(); the returned handle is what
        /// the WindowHandle overloads of ShowView, ShowDialog and HideView take.
        /// </summary>
        WindowHandle RegisterViewableContent<T, U>() where T : System.Windows.FrameworkElement, IViewBase, new() where U : IViewModelBase, new();

        void RegisterTypeMapping<TView, TViewModel>() where TView : System.Windows.FrameworkElement, IViewBase, new() where TViewModel : IViewModelBase, new();

        /// <summary>
        /// Unlike RegisterTypeMapping, TViewModel need not have a parameterless constructor.
        /// </summary>
        void RegisterDataTemplateTypeMapping<TView, TViewModel>() where TView : System.Windows.FrameworkElement, IViewBase, new() where TViewModel : IViewModelBase;

        void UnregisterViewModel(IViewModelBase vm);

        IEnumerable<IViewModelBase> GetRegisteredViewModels();

        IViewBase GetRegisteredViewByVM(IViewModelBase vm);

        object GetGenericViewByVM(Type vmType);

        object GetGenericVMByView<TView>() where TView : IViewModelBase;

        object GetDataTemplateByVMType(Type viewModelType);

        /// <summary>
        /// By default the OK button is shown, Cancel is hidden and the view is modal; the
        /// WindowHandle overload has no modal parameter.
        /// </summary>
        void ShowView(IViewModelBase viewModel, bool showOKButton = true, bool showCancelButton = false, bool modal = true);

        void ShowView(WindowHandle handle, bool showOKButton = true, bool showCancelButton = false);

        void ShowDialog(IViewModelBase viewModel);

        void ShowDialog(WindowHandle handle);

        void OneTimeShow<ViewType>(IViewModelBase vm, bool showCancel) where ViewType : System.Windows.FrameworkElement, IViewBase, new();

        void HideView(IViewModelBase vm);

        void HideView(WindowHandle handle);
    }
}
