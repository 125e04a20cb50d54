/*
 * A Windows Forms dialog that gets a portal identity, either silently from a saved session or from
 * an email and password. Build lays out every control once, in the constructor. When the form is
 * shown, it is first fitted to the screen, and then RestoreOrPromptAsync asks the auth service for
 * an existing session. ConnectAsync runs on the connect button or Enter. Both paths store the
 * result in Identity, set DialogResult to OK and close the form. SetBusy locks the inputs and
 * shows progress while either await is pending.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class PortalLoginDialog : Form
    {
        /// <summary>
        /// Shared palette: Ink for headings, busy text and the header band, Orange for accents and
        /// the primary button, Muted for secondary text, Canvas behind the hint box.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(13, 50, 55);
        static readonly Color Orange = Color.FromArgb(245, 158, 31);
        static readonly Color Muted = Color.FromArgb(92, 111, 114);
        static readonly Color Canvas = Color.FromArgb(247, 244, 238);

        /// <summary>
        /// Supplies the portal address for the status line and performs both the session restore
        /// and the credential sign-in.
        /// </summary>
        readonly PortalAuthService _auth;
        readonly TextBox _email = new TextBox();
        readonly TextBox _password = new TextBox();
        readonly Button _connect = new Button();
        readonly Button _cancel = new Button();
        readonly Label _status = new Label();
        readonly ProgressBar _progress = new ProgressBar();
        readonly Label _titleLabel = new Label();
        readonly Label _introLabel = new Label();
        readonly Label _hintLabel = new Label();

        public PortalLoginDialog(PortalAuthService auth)
        {
            // A null service is rejected here, because Build reads _auth.PortalUrl straight away.
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            Text = "CONNEXION — NORTHWIND STUDIO";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Sizes in this dialog are written for 96 DPI, and Dpi scaling enlarges them on
            // higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(720, 520);
            BackColor = Color.White;
            // The form font is set before Build, so controls that set no font of their own inherit
            // Segoe UI 10.
            Font = new Font("Segoe UI", 10f);
            Build();
            // Shown handlers run in the order they are added, so the window is resized before the
            // restore attempt starts.
            Shown += (_, __) => FitToAvailableScreen();
            // Any resize, including the one from FitToAvailableScreen, recomputes how wide the
            // wrapping labels may grow.
            SizeChanged += (_, __) => UpdateWrappingWidths();
            Shown += async (_, __) => await RestoreOrPromptAsync();
        }

        /// <summary>
        /// Stays null until a restore or sign-in succeeds, so callers should read it only after a
        /// DialogResult of OK.
        /// </summary>
        public PortalIdentity Identity { get; private set; }

        void Build()
        {
            // The outer grid has two rows: a fixed 92-pixel header band, and the form body, which
            // takes the rest of the height.
            var framework = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White
            };
            framework.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            framework.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            framework.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Ink,
                Margin = Padding.Empty,
                Padding = new Padding(34, 14, 34, 12)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            header.Controls.Add(new Label
            {
                Text = "NORTHWIND STUDIO",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 18f),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            header.Controls.Add(new Label
            {
                Text = "BCF MANAGER · ESPACE PROJET PARTAGÉ",
                ForeColor = Orange,
                Font = new Font("Segoe UI Semibold", 9f),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 1);
            framework.Controls.Add(header, 0, 0);

            // The body has one column and twelve rows. Rows 4 and 8 are 8-pixel spacers, and row 8
            // also holds the progress bar. The 100% row 10 stays empty and soaks up spare height,
            // so the 52-pixel button row is pinned to the bottom.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(34, 14, 34, 14),
                ColumnCount = 1,
                RowCount = 12,
                BackColor = Color.White
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            _titleLabel.Text = "Connectez-vous avant d’ouvrir une session BCF";
            _titleLabel.AutoSize = true;
            _titleLabel.Dock = DockStyle.Top;
            _titleLabel.ForeColor = Ink;
            _titleLabel.Font = new Font("Segoe UI Semibold", 15.5f);
            _titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            _titleLabel.Margin = new Padding(0, 0, 0, 6);
            layout.Controls.Add(_titleLabel, 0, 0);

            _introLabel.Text = "Vos affaires, vos droits et votre identité proviennent du portail. Chaque sujet et commentaire sera signé avec ce profil.";
            _introLabel.AutoSize = true;
            _introLabel.Dock = DockStyle.Top;
            _introLabel.ForeColor = Muted;
            _introLabel.Font = new Font("Segoe UI", 9.5f);
            _introLabel.TextAlign = ContentAlignment.MiddleLeft;
            _introLabel.Margin = new Padding(0, 0, 0, 12);
            layout.Controls.Add(_introLabel, 0, 1);
            layout.Controls.Add(FieldLabel("ADRESSE PROFESSIONNELLE"), 0, 2);
            ConfigureField(_email, false);
            layout.Controls.Add(_email, 0, 3);
            // An empty panel fills the spacer row between the email box and the password label.
            layout.Controls.Add(new Panel(), 0, 4);
            layout.Controls.Add(FieldLabel("MOT DE PASSE"), 0, 5);
            ConfigureField(_password, true);
            layout.Controls.Add(_password, 0, 6);

            _status.AutoSize = true;
            _status.Dock = DockStyle.Top;
            _status.ForeColor = Muted;
            // Before any sign-in is tried, the status line shows which portal will be contacted.
            _status.Text = "Portail : " + _auth.PortalUrl;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Margin = new Padding(0, 7, 0, 7);
            layout.Controls.Add(_status, 0, 7);

            _progress.Dock = DockStyle.Fill;
            // Marquee style is used because the sign-in reports no progress fraction; SetBusy only
            // shows or hides the bar.
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 28;
            _progress.Visible = false;
            layout.Controls.Add(_progress, 0, 8);

            _hintLabel.Text = "Après connexion, seules les affaires autorisées par un administrateur seront proposées.";
            _hintLabel.AutoSize = true;
            _hintLabel.Dock = DockStyle.Top;
            _hintLabel.BackColor = Canvas;
            _hintLabel.Padding = new Padding(14, 9, 14, 9);
            _hintLabel.ForeColor = Ink;
            _hintLabel.Font = new Font("Segoe UI", 8.5f);
            _hintLabel.TextAlign = ContentAlignment.MiddleLeft;
            _hintLabel.Margin = Padding.Empty;
            layout.Controls.Add(_hintLabel, 0, 9);

            // The 100% first column takes all spare width, which pushes the 120-pixel cancel
            // button and the 200-pixel connect button to the right edge.
            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 8, 0, 0)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            _cancel.Text = "Quitter";
            _cancel.Dock = DockStyle.Fill;
            _cancel.FlatStyle = FlatStyle.Flat;
            _cancel.FlatAppearance.BorderColor = Color.FromArgb(210, 218, 219);
            _cancel.BackColor = Color.White;
            _cancel.ForeColor = Muted;
            // Quitting sets Cancel explicitly before closing, so Identity stays null for the
            // caller.
            _cancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            _connect.Text = "Se connecter  →";
            _connect.Dock = DockStyle.Fill;
            _connect.FlatStyle = FlatStyle.Flat;
            _connect.FlatAppearance.BorderSize = 0;
            _connect.BackColor = Orange;
            _connect.ForeColor = Color.White;
            _connect.Font = new Font("Segoe UI Semibold", 10f);
            _connect.Click += async (_, __) => await ConnectAsync();
            buttons.Controls.Add(_cancel, 1, 0);
            buttons.Controls.Add(_connect, 2, 0);
            layout.Controls.Add(buttons, 0, 11);
            framework.Controls.Add(layout, 0, 1);
            Controls.Add(framework);
            // Enter triggers sign-in and Esc triggers the quit button.
            AcceptButton = _connect;
            CancelButton = _cancel;
            // Called once here so the labels wrap correctly even before the form is shown or
            // resized.
            UpdateWrappingWidths();
        }

        /// <summary>
        /// All field captions share this style; the text sits at the bottom left, close to the box
        /// below it.
        /// </summary>
        static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Orange,
                Font = new Font("Segoe UI Semibold", 8.5f),
                Margin = new Padding(0, 0, 0, 2),
                TextAlign = ContentAlignment.BottomLeft
            };
        }

        static void ConfigureField(TextBox field, bool password)
        {
            field.Dock = DockStyle.Fill;
            field.BorderStyle = BorderStyle.FixedSingle;
            field.Font = new Font("Segoe UI", 12f);
            // Only the password box masks its input with the system password character.
            field.UseSystemPasswordChar = password;
            field.Margin = new Padding(0, 2, 0, 2);
        }

        void FitToAvailableScreen()
        {
            // The design size 720×520 and the smaller size 620×470 are passed with 20 as the last
            // argument; after the resize the label widths are recomputed.
            ResponsiveDialogLayout.FitToWorkingArea(
                this,
                new Size(720, 520),
                new Size(620, 470),
                20);
            UpdateWrappingWidths();
        }

        /// <summary>
        /// Each label gets a maximum width and no height limit, so the AutoSize labels wrap onto
        /// more lines instead of growing wider than the body.
        /// </summary>
        void UpdateWrappingWidths()
        {
            // A zero width occurs before layout or while minimized, and any width computed then
            // would be meaningless.
            if (ClientSize.Width <= 0)
                return;

            // 68 is the body's left plus right padding (34 + 34), scaled for DPI. For example, a
            // 720-wide client at 96 DPI gives 652, and 300 is the floor. The hint also subtracts
            // its own 14 + 14 inner padding, giving 624, with a floor of 260.
            var contentWidth = Math.Max(300, ClientSize.Width - ResponsiveDialogLayout.Scale(this, 68));
            _titleLabel.MaximumSize = new Size(contentWidth, 0);
            _introLabel.MaximumSize = new Size(contentWidth, 0);
            _status.MaximumSize = new Size(contentWidth, 0);
            _hintLabel.MaximumSize = new Size(Math.Max(260, contentWidth - ResponsiveDialogLayout.Scale(this, 28)), 0);
        }

        async Task ConnectAsync()
        {
            // The email must contain a non-space character, but the password is only checked for
            // being non-empty. No request is made when this check fails.
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrEmpty(_password.Text))
            {
                _status.ForeColor = Color.Firebrick;
                _status.Text = "Renseignez votre adresse et votre mot de passe.";
                return;
            }

            SetBusy(true, "Connexion et chargement de vos droits…");
            try
            {
                Identity = await _auth.SignInAsync(_email.Text, _password.Text);
                // On success the form closes without calling SetBusy(false).
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _status.ForeColor = Color.Firebrick;
                // The service's exception message is shown to the user as it stands. SetBusy is
                // then called with null text so it does not overwrite this error.
                _status.Text = ex.Message;
                SetBusy(false, null);
                // The password is selected so that typing again replaces it, while the email is
                // kept.
                _password.SelectAll();
                _password.Focus();
            }
        }

        async Task RestoreOrPromptAsync()
        {
            SetBusy(true, "Vérification de votre session NORTHWIND STUDIO…");
            try
            {
                // A null result means there is no session to resume. Any exception is swallowed,
                // and both cases fall through to the manual prompt below.
                Identity = await _auth.RestoreAsync();
                if (Identity != null)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
            }
            catch { }
            // Reached only when no identity was restored: the inputs are unlocked and the status
            // line goes back to naming the portal.
            SetBusy(false, null);
            _status.ForeColor = Muted;
            _status.Text = "Connectez-vous au portail : " + _auth.PortalUrl;
            _email.Focus();
        }

        /// <summary>
        /// Quit is disabled as well, so the dialog cannot be dismissed by that button while a
        /// request is pending. Null or blank text leaves the current status message and its colour
        /// unchanged.
        /// </summary>
        void SetBusy(bool busy, string text)
        {
            _email.Enabled = !busy;
            _password.Enabled = !busy;
            _connect.Enabled = !busy;
            _cancel.Enabled = !busy;
            _progress.Visible = busy;
            UseWaitCursor = busy;
            if (!string.IsNullOrWhiteSpace(text))
            {
                _status.ForeColor = Ink;
                _status.Text = text;
            }
        }
    }
}
