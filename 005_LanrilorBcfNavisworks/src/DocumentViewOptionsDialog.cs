/*
 * Asks for a view name and, for a PDF, a single page number before a document is added to an issue
 * as a view. The source decides the layout: for a non-PDF source the page rows have zero height,
 * the page controls are hidden and the window is shorter. The name starts from
 * BcfDocumentViewImportService.DefaultDisplayName and is rebuilt whenever the page changes. After
 * an OK result the caller reads the trimmed ViewName and Page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>Paramètres de création d'une vue documentaire LANRILOR.</summary>
    internal sealed class DocumentViewOptionsDialog : Form
    {
        private readonly TextBox _name;
        private readonly NumericUpDown _page;
        /// <summary>
        /// Stays 1 for a non-PDF source, because the hidden control keeps its initial value.
        /// </summary>
        public int Page { get { return (int)_page.Value; } }
        public string ViewName { get { return _name.Text.Trim(); } }

        public DocumentViewOptionsDialog(BcfDocumentViewSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            Text = "LANRILOR — Ajouter un document comme vue";
            // The window is 55 pixels taller for a PDF, matching the 28 + 34 page rows that
            // collapse to zero otherwise, less some slack.
            ClientSize = new Size(520, source.IsPdf ? 330 : 275);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                RowCount = 7
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // Rows 4 and 5 hold the page label and the page control; they are zero-height unless
            // the source is a PDF.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, source.IsPdf ? 28 : 0));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, source.IsPdf ? 34 : 0));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(new Label
            {
                Text = source.FileName,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 9F)
            }, 0, 0);
            layout.Controls.Add(new Label
            {
                Text = "Vue documentaire sans caméra. Elle s'ajoute au sujet ; les autres vues restent inchangées. Ce n'est pas une pièce jointe de commentaire.",
                Dock = DockStyle.Fill
            }, 0, 1);
            layout.Controls.Add(new Label { Text = "Nom de la vue", Dock = DockStyle.Fill }, 0, 2);
            _name = new TextBox
            {
                Text = BcfDocumentViewImportService.DefaultDisplayName(source.FileName, source.IsPdf, 1),
                MaxLength = 180, Dock = DockStyle.Fill
            };
            layout.Controls.Add(_name, 0, 3);
            _page = new NumericUpDown
            {
                Minimum = 1, Maximum = source.PageCount, Value = 1,
                Width = 90, Visible = source.IsPdf
            };
            layout.Controls.Add(new Label
            {
                Text = "Page à illustrer (1 à " + source.PageCount + ") — une seule page convertie",
                Dock = DockStyle.Fill,
                Visible = source.IsPdf
            }, 0, 4);
            layout.Controls.Add(_page, 0, 5);

            // A name the user typed is overwritten whenever the page changes. This only happens
            // for a PDF, since the control is hidden otherwise, so isPdf is passed as true.
            _page.ValueChanged += (_, __) =>
                _name.Text = BcfDocumentViewImportService.DefaultDisplayName(source.FileName, true, Page);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            Button ok = new Button { Text = "Ajouter cette vue", AutoSize = true, BackColor = Color.FromArgb(245, 158, 31), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.FlatAppearance.BorderSize = 0;
            Button cancel = new Button { Text = "Annuler", AutoSize = true, DialogResult = DialogResult.Cancel };
            // A blank or whitespace-only name puts focus back on the name box instead of closing.
            ok.Click += (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(ViewName)) { _name.Focus(); return; }
                DialogResult = DialogResult.OK; Close();
            };
            // With RightToLeft flow, "Ajouter cette vue" sits at the right and cancel to its left.
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 6);
            Controls.Add(layout);
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
