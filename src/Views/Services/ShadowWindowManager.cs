/*
 * Keeps a separate shadow window tracking one host window. Attach hooks the host's events, and the
 * shadow is created once the host gets its native handle. After that, every move, resize or state
 * change funnels into UpdateShadow, which sizes the shadow, shows or hides it and pushes it just
 * below the host. Dispose runs when called directly or on the host's Closed event; it unhooks
 * everything and closes the shadow. The shared _disposed flag stops any later or deferred callback
 * from touching it.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using GameLauncher.Constants;

namespace GameLauncher.Views.Services;

public sealed class ShadowWindowManager : IDisposable
{
    #region Fields

    private readonly Window _host;
    private bool _disposed;
    private ShadowWindow? _shadow;
    /// <summary>
    /// Set when the host is minimized, so the next normal state change is treated as a restore that
    /// must re-show the shadow.
    /// </summary>
    private bool _wasMinimized;

    #endregion

    #region Constructors

    public ShadowWindowManager(Window host)
    {
        _host = host;
    }

    #endregion

    #region Other functions

    private void OnActivated(object? sender, EventArgs e)
    {
        SendShadowToBack();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Dispose();
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        UpdateShadow();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateShadow();
    }

    /// <summary>
    /// The shadow is created only here, so Attach must run before the host's handle exists or no
    /// shadow ever appears.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (_disposed) return;

        // 創建 null parent（桌面級別）
        // 這確保陰影視窗與主視窗完全獨立
        _shadow = new ShadowWindow
        {
            ShowInTaskbar = false,
            Topmost = false
        };

        _shadow.Show();
        UpdateShadow();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        OnStateChangedUpdateShadow();
    }

    private void OnStateChangedUpdateShadow()
    {
        if (_shadow == null || _disposed) return;

        // 當主視窗最小化時，隱藏陰影窗口
        if (_host.WindowState == WindowState.Minimized)
        {
            _wasMinimized = true;
            _shadow.Hide();
        }
        // 當主視窗最大化時，隱藏陰影窗口（通常不需要陰影）
        else if (_host.WindowState == WindowState.Maximized)
        {
            _shadow.Hide();
        }
        // 當主視窗從最小化恢復時，強制重新顯示陰影
        else if (_wasMinimized)
        {
            _wasMinimized = false;
            // Deferred to Loaded priority so it runs after work already queued on the host's
            // dispatcher. Passing true skips UpdateShadow's minimized check, and _disposed is
            // checked again because the window may close before this runs.
            _host.Dispatcher.BeginInvoke(() =>
            {
                if (!_disposed)
                {
                    UpdateShadow(true); // 強制更新位置
                    _shadow?.Show();
                    SendShadowToBack();
                }
            }, DispatcherPriority.Loaded);
        }
        else
        {
            // Normal state not following a minimize, such as a restore from maximized, where
            // UpdateShadow re-shows the hidden shadow.
            UpdateShadow();
        }
    }

    private void SendShadowToBack()
    {
        if (_shadow == null || _disposed) return;

        var shadowHwnd = new WindowInteropHelper(_shadow).Handle;
        var hostHwnd = new WindowInteropHelper(_host).Handle;

        // A handle is zero until its window has one, so the call is skipped then. Passing the host
        // handle as insert-after places the shadow directly below the host, and the flags keep its
        // size and position and do not activate it.
        if (shadowHwnd != IntPtr.Zero && hostHwnd != IntPtr.Zero)
        {
            // 將陰影視窗放在主視窗之後（而不是置頂）
            NativeMethods.SetWindowPos(
                shadowHwnd,
                hostHwnd, // 放在主視窗之後
                0, 0, 0, 0,
                NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE);
        }
    }

    private void UpdateShadow(bool force = false)
    {
        if (_shadow == null || _disposed) return;

        if (_host.Visibility != Visibility.Visible || _host.WindowState == WindowState.Maximized)
        {
            _shadow.Hide();
            return;
        }

        // 如果最小化但不是強制更新，不顯示
        if (_host.WindowState == WindowState.Minimized && !force)
        {
            _shadow.Hide();
            return;
        }

        // Before layout ActualWidth is 0, so the restore bounds are used, clamped to at least 1:
        // an ActualWidth of 0 with a restore width of 0 gives 1.
        var displayWidth = _host.ActualWidth > 0 ? _host.ActualWidth : Math.Max(1, _host.RestoreBounds.Width);
        var displayHeight = _host.ActualHeight > 0
            ? _host.ActualHeight
            : Math.Max(1, _host.RestoreBounds.Height);

        var rect = new Rect(
            _host.Left,
            _host.Top,
            displayWidth,
            displayHeight
        );

        _shadow.UpdateGeometry(rect, inflate: UiConstants.ShadowInflateSize, cornerRadius: UiConstants.ShadowCornerRadius);

        // 確保陰影視窗可見（但不強制重新顯示，避免干擾）
        if (!_shadow.IsVisible) _shadow.Show();

        // 確保陰影視窗在主視窗之後
        SendShadowToBack();
    }

    public void Attach()
    {
        if (_disposed) return;

        // Attach to Window lifecycle events in a reliable place.
        _host.SourceInitialized += OnSourceInitialized;
        _host.LocationChanged += OnLocationChanged;
        _host.SizeChanged += OnSizeChanged;
        _host.StateChanged += OnStateChanged;
        _host.Activated += OnActivated;
        _host.Closed += OnClosed;
    }

    /// <summary>
    /// A second call returns at once. The flag is set first so a pending restore callback sees it.
    /// Errors from closing the shadow are swallowed, and the reference is cleared either way.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _host.SourceInitialized -= OnSourceInitialized;
        _host.LocationChanged -= OnLocationChanged;
        _host.SizeChanged -= OnSizeChanged;
        _host.StateChanged -= OnStateChanged;
        _host.Activated -= OnActivated;
        _host.Closed -= OnClosed;

        try
        {
            _shadow?.Close();
        }
        catch
        {
        }
        finally
        {
            _shadow = null;
        }
    }

    #endregion
}
