/*
 * Shared view-model base with change notification and a generated Status property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GameLauncher.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty] private string _status;
}
