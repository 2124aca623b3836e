/*
 * Holds the interface scale factor, starting at 1.0, and raises a change notification only when a
 * new value differs from the current one by more than 0.001.
 */
using System.Runtime.CompilerServices;
using System;

namespace GameLauncher.Services.Ui.Settings;

using GameLauncher.Constants;
using GameLauncher.ViewModels;

public class UiSettings : ViewModelBase, IUiSettings
{
    private double _uiScale = UiConstants.DefaultUiScale;

    public UiSettings()
    {
    }

    public double UiScale
    {
        get => _uiScale;
        set
        {
            if (Math.Abs(_uiScale - value) > 0.001)
            {
                _uiScale = value;
                OnPropertyChanged();
            }
        }
    }
}
