/*
 * Exposes a UI scale value and announces its changes.
 */
using System.ComponentModel;

namespace GameLauncher.Services.Ui.Settings;

public interface IUiSettings : INotifyPropertyChanged
{
    /// <summary>
    ///     The UI scale factor (e.g. 1.0, 1.25, 1.5)
    /// </summary>
    double UiScale { get; set; }
}
