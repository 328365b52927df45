/*
 * Empty abstract base that gives view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
