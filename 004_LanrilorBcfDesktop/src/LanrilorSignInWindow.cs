/*
 * Shows a fixed-size sign-in dialog that asks for an e-mail address and a password. It closes with
 * a true result only when both fields are filled in; the caller then reads the Email and Password
 * properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanrilor.Bcf.Desktop
{
    /// <summary>Fenêtre de connexion autonome de l'écosystème LANRILOR.</summary>
    internal sealed class LanrilorSignInWindow : Window
    {
        readonly TextBox _email = new TextBox { MinWidth = 320, Padding = new Thickness(8) };
        readonly PasswordBox _password = new PasswordBox { MinWidth = 320, Padding = new Thickness(8) };

        /// <summary>
        /// Trimmed, so surrounding spaces typed in the box are ignored; the password is returned
        /// exactly as entered.
        /// </summary>
        public string Email => _email.Text.Trim();
        public string Password => _password.Password;

        public LanrilorSignInWindow(string hostDisplayName)
        {
            Title = "LANRILOR — Connexion";
            Width = 410; Height = 310; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize; Background = Brushes.White;
            var root = new StackPanel { Margin = new Thickness(28) };
            root.Children.Add(new TextBlock { Text = "LANRILOR", Foreground = Brush(243,158,10), FontWeight = FontWeights.Bold, FontSize = 14 });
            root.Children.Add(new TextBlock { Text = "Accéder aux sujets BCF", Foreground = Brush(13,73,77), FontWeight = FontWeights.SemiBold, FontSize = 22, Margin = new Thickness(0,4,0,5) });
            root.Children.Add(new TextBlock { Text = "Connexion autonome depuis " + hostDisplayName, Foreground = Brush(91,101,103), Margin = new Thickness(0,0,0,16) });
            root.Children.Add(new TextBlock { Text = "Adresse e-mail", Margin = new Thickness(0,0,0,5) });
            root.Children.Add(_email);
            root.Children.Add(new TextBlock { Text = "Mot de passe", Margin = new Thickness(0,12,0,5) });
            root.Children.Add(_password);
            var ok = new Button { Content = "Se connecter", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,18,0,0), Padding = new Thickness(18,9,18,9), Background = Brush(243,158,10), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, IsDefault = true };
            // If either field is blank, the click does nothing and the dialog stays open. Closing
            // the window without signing in leaves DialogResult false.
            ok.Click += (_, __) => { if (!string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password)) DialogResult = true; };
            root.Children.Add(ok);
            Content = root;
        }
        /// <summary>
        /// Builds a new opaque brush from 0–255 RGB components on each call.
        /// </summary>
        static SolidColorBrush Brush(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r,g,b));
    }
}
