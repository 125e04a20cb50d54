/*
 * A modal dialog that asks for one value, either on a single line or on several wrapping lines. It
 * returns only when the trimmed text is not blank; Value is read after ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanrilor.Bcf.Desktop
{
    internal sealed class LanrilorPromptWindow : Window
    {
        private readonly TextBox _value;

        public LanrilorPromptWindow(string title, string prompt, string initialValue, bool multiline = false)
        {
            Title = title; Width = 470; Height = multiline ? 300 : 235; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; Background = Brushes.White;
            var root = new DockPanel { Margin = new Thickness(26) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new Button { Content="Annuler", Margin=new Thickness(0,0,8,0), Padding=new Thickness(16,8,16,8), IsCancel=true };
            var ok = new Button { Content="Valider", Padding=new Thickness(16,8,16,8), IsDefault=true, Background=new SolidColorBrush(Color.FromRgb(243,158,10)), Foreground=Brushes.White, BorderThickness=new Thickness(0) };
            // A blank or whitespace-only entry leaves the dialog open without any message; only
            // Cancel or Escape then close it.
            ok.Click += (sender, args) => { if (!string.IsNullOrWhiteSpace(Value)) DialogResult = true; };
            actions.Children.Add(cancel); actions.Children.Add(ok);
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text=prompt, TextWrapping=TextWrapping.Wrap, Foreground=new SolidColorBrush(Color.FromRgb(39,38,51)), Margin=new Thickness(0,0,0,12) });
            // A null initial value shows as empty. Multiline mode lets Enter add new lines, so
            // Enter no longer triggers the default button.
            _value = new TextBox { Text=initialValue ?? string.Empty, Padding=new Thickness(8), AcceptsReturn=multiline, TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap, MinHeight=multiline?100:32, VerticalScrollBarVisibility=multiline?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled };
            panel.Children.Add(_value);
            root.Children.Add(panel); Content = root;
            // Focusing and selecting on Loaded lets typing replace the initial value at once.
            Loaded += (sender, args) => { _value.Focus(); _value.SelectAll(); };
        }
        public string Value { get { return _value.Text.Trim(); } }
    }
}
