/*
 * Contracts for showing a view model's window modally or modeless, and for creating the window for
 * a view model.
 */
using System.Windows;
using GameLauncher.ViewModels;

namespace GameLauncher.Services.Ui;

public interface IDialogService
{
    bool? ShowModal<TViewModel>() where TViewModel : class;

    void ShowModeless<TViewModel>() where TViewModel : class;
}

public interface IViewResolver
{
    Window CreateWindowFor(object viewModel);
}
