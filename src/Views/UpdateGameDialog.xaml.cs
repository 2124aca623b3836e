/*
 * Asks whether to update the game, and records the answer for the caller to read after Close.
 * Update now sets UserWantsUpdate; Later clears both flags. The close button sets WasAborted and
 * leaves UserWantsUpdate false.
 */
using System.Windows;
using System.Windows.Input;

namespace GameLauncher.Views
{
    public partial class UpdateGameDialog : Window
    {
        public UpdateGameDialog()
        {
            InitializeComponent();
            UserWantsUpdate = false;
        }

        public bool UserWantsUpdate { get; private set; }
        public bool WasAborted { get; private set; }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            WasAborted = true;
            Close();
        }

        /// <summary>
        /// DragMove is called only while the button is held, because it throws otherwise.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging the window by the header
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            UserWantsUpdate = false;
            WasAborted = false;
            Close();
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            UserWantsUpdate = true;
            WasAborted = false;
            Close();
        }
    }
}
