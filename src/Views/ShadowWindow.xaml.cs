/*
 * Draws a border window around a host window's bounds. Extended styles keep it out of task
 * switching, let mouse input pass through, and stop it from taking focus.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GameLauncher.Views
{
    public partial class ShadowWindow : Window
    {
        public ShadowWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Grows the host rectangle by inflate on every side. For example, a host at (100,100)
        /// sized 800×600 with inflate 16 gives Left 84, Top 84, Width 832 and Height 632.
        /// </summary>
        public void UpdateGeometry(Rect hostBounds, double inflate = 16, double cornerRadius = 8)
        {
            Left = hostBounds.Left - inflate;
            Top = hostBounds.Top - inflate;
            Width = hostBounds.Width + inflate * 2;
            Height = hostBounds.Height + inflate * 2;
            ShadowBorder.CornerRadius = new CornerRadius(cornerRadius);
        }

        /// <summary>
        /// The styles are applied here because the HWND exists only from this point. They are OR'ed
        /// into the existing bits so the style bits WPF already set are kept.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;

            const int GWL_EXSTYLE = -20;
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_NOACTIVATE  = 0x08000000;

            var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            ex |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLong(hwnd, GWL_EXSTYLE, ex);

            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_MOUSEACTIVATE = 0x0021;
            // Marked handled so that WPF's default processing does not run for this message.
            if (msg == WM_MOUSEACTIVATE) { handled = true; return new IntPtr(3); } // MA_NOACTIVATE
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
