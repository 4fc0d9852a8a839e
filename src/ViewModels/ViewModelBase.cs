/*
 * Common base for the view models, giving them ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ModManager.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
