/*
 * Base of the extension's view models: property-change notification (SetProperty, OnPropertyChanged).
 */
namespace BraneNia.UI
{
    using CommunityToolkit.Mvvm.ComponentModel;

    public abstract class ViewModelBase : ObservableObject
    {
    }
}
