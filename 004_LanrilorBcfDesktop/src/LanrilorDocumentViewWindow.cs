/*
 * A modal dialog that turns a document into a secondary view of an issue: it shows the file name
 * and a view name field, and for PDFs also a page field. The view name starts as the service's
 * default for page 1, and for PDFs it is regenerated whenever a valid page is typed. OK checks the
 * name first and then the page against the source's PageCount. Only then does it store Page and
 * close with DialogResult true. Callers read ViewName and Page after ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    internal sealed class LanrilorDocumentViewWindow : Window
    {
        private readonly TextBox _name;
        private readonly TextBox _page;
        private readonly BcfDocumentViewSource _source;
        public string ViewName { get { return _name.Text.Trim(); } }
        /// <summary>
        /// Assigned only after OK has passed validation; until then it stays 1.
        /// </summary>
        public int Page { get; private set; } = 1;

        public LanrilorDocumentViewWindow(BcfDocumentViewSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            Title = "LANRILOR — Ajouter un document comme vue";
            // The PDF layout is taller because it adds the page label and field.
            Width = 520; Height = source.IsPdf ? 365 : 310; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
            var root = new DockPanel { Margin = new Thickness(24) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = new Button { Content = "Ajouter cette vue", Padding = new Thickness(16, 8, 16, 8), IsDefault = true, Background = new SolidColorBrush(Color.FromRgb(243, 158, 10)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            var cancel = new Button { Content = "Annuler", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
            ok.Click += (_,__) =>
            {
                if (string.IsNullOrWhiteSpace(ViewName)) { error.Text = "Nommez la vue secondaire."; return; }
                int page;
                // NumberStyles.None rejects signs, spaces and separators, so "+2" or " 2" fail.
                // With PageCount 5, "5" is accepted and "6" shows the range message.
                if (!int.TryParse(_page.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out page) || page < 1 || page > _source.PageCount)
                { error.Text = "Choisissez une page comprise entre 1 et " + _source.PageCount + "."; return; }
                Page = page;
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
            };
            actions.Children.Add(cancel); actions.Children.Add(ok); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = source.FileName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) });
            panel.Children.Add(new TextBlock { Text = "Vue documentaire sans caméra. Elle s'ajoute au sujet ; les autres vues restent inchangées. Ce n'est pas une pièce jointe de commentaire.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,14) });
            panel.Children.Add(new TextBlock { Text = "Nom de la vue", Margin = new Thickness(0,0,0,4) });
            _name = new TextBox { Text = BcfDocumentViewImportService.DefaultDisplayName(source.FileName, source.IsPdf, 1), MaxLength = 180, Padding = new Thickness(7) };
            panel.Children.Add(_name);
            // Created even for non-PDF sources, where it stays hidden with "1", the value that OK
            // then validates.
            _page = new TextBox { Text = "1", MaxLength = 8, Padding = new Thickness(7), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
            if (source.IsPdf)
            {
                panel.Children.Add(new TextBlock { Text = "Page à illustrer (1 à " + source.PageCount + ") — une seule page est convertie en image", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,4) });
                panel.Children.Add(_page);
                // A typed page from 1 to PageCount overwrites the name field with the default name
                // for that page, replacing any text already there.
                _page.TextChanged += (_,__) => { int page; if (int.TryParse(_page.Text, out page) && page > 0 && page <= source.PageCount) _name.Text = BcfDocumentViewImportService.DefaultDisplayName(source.FileName, true, page); };
            }
            panel.Children.Add(error);
            root.Children.Add(panel);
            Content = root;
        }
    }
}
