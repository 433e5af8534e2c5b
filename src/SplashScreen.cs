/*
 * A borderless, always-on-top start-up window that shows a title and one status line, built in
 * code in the constructor. UpdateText and InvokeClose route their work through the window's
 * Dispatcher, because only the window's own thread may touch its controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GURU2
{
    /// <summary>
    /// The start-up window. It runs on its own thread, so UpdateText and InvokeClose may be
    /// called from any thread.
    /// </summary>
    public class SplashScreen : Window
    {
        public MainWindow mw;

        private Label Status = new Label { Foreground = Brushes.LightGray, Margin = new Thickness(12, 0, 12, 12) };

        public SplashScreen()
        {
            Title = "GURU2";
            Width = 420;
            Height = 160;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));

            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new Label { Content = "GURU2", FontSize = 32, Foreground = Brushes.White, Margin = new Thickness(12, 0, 12, 0) });
            Status.Content = "Starting...";
            panel.Children.Add(Status);
            Content = panel;
        }

        public void UpdateText(string Text)
        {
            // Invoke is synchronous, so the caller waits until the new text is set.
            Dispatcher.Invoke(() => Status.Content = Text);
        }

        public void InvokeClose()
        {
            // Close must run on the window's thread; calling it directly from another thread
            // throws.
            Dispatcher.Invoke(Close);
        }
    }
}
