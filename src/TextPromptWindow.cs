using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GURU2
{
    /// <summary>
    /// The kinds of field a DynamicPromptWindow can show.
    /// </summary>
    public enum PromptWindowInputType
    {
        Text,
        Float,
        Dropdown,
        File
    }

    /// <summary>
    /// Asks for one line of text. Result holds the text after OK; Canceled is true when the
    /// window was closed any other way.
    /// </summary>
    public class TextPromptWindow : Window
    {
        public string Result = null;
        public bool Canceled = true;

        private TextBox Input = new TextBox();

        public TextPromptWindow(string Title)
        {
            this.Title = Title;
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Button ok = new Button { Content = "OK", Width = 75, Margin = new Thickness(4), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Width = 75, Margin = new Thickness(4), IsCancel = true };
            ok.Click += (s, e) => { Result = Input.Text; Canceled = false; Close(); };

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            StackPanel panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(new Label { Content = Title + ":" });
            Input.Margin = new Thickness(4);
            panel.Children.Add(Input);
            panel.Children.Add(buttons);
            Content = panel;

            Loaded += (s, e) => Keyboard.Focus(Input);
        }
    }
}
