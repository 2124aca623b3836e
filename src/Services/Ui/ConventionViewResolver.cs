/*
 * Creates the window for a view model by naming convention.
 * "GameLauncher.ViewModels.SettingsViewModel" maps to "GameLauncher.Views.SettingsWindow", which
 * is instantiated with the view model set as its DataContext.
 */
using System;
using System.Reflection;
using System.Windows;

namespace GameLauncher.Services.Ui
{
    public class ConventionViewResolver : IViewResolver
    {
        public Window CreateWindowFor(object viewModel)
        {
            var vmType = viewModel.GetType();
            var targetTypeName = vmType.FullName!
                .Replace(".ViewModels.", ".Views.")
                .Replace("ViewModel", "Window");

            var assembly = vmType.Assembly;
            // The window type is looked up only in the view model's assembly. A missing type
            // throws, and the window needs a public parameterless constructor.
            var viewType = assembly.GetType(targetTypeName, throwOnError: true)!;

            var window = (Window)Activator.CreateInstance(viewType)!;
            window.DataContext = viewModel;

            return window;
        }
    }
}
