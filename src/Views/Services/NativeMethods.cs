/*
 * Declares the user32 SetWindowPos import with flag bits that keep a window's position, size and
 * activation unchanged; combined, the three flags give 0x0013.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GameLauncher.ViewModels;

namespace GameLauncher.Views.Services;

internal static class NativeMethods
{
    public const int SWP_NOACTIVATE = 0x0010;

    public const int SWP_NOMOVE = 0x0002;

    public const int SWP_NOSIZE = 0x0001;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy,
        uint uFlags);
}
