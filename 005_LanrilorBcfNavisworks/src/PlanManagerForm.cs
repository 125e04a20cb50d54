/*
 * A dialog lists the server's plans, one row per building level, and lets a user upload a PDF for
 * a level or render a stored plan for visual alignment. It merges the configured level names with
 * the levels found on the server into grid rows. Each row's Tag carries the matching record, and
 * CellClick reads it back. Every server call first awaits the identity delegate. The shared _busy
 * flag, set through SetBusy, blocks refreshes and clicks while an operation runs. PlansLoaded
 * reports the current plan array after each load or accepted upload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;
namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class PlanManagerForm : Form
    {
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly Label _status = new Label
        {
            Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(12),
            ForeColor = Color.FromArgb(13, 50, 55)
        };
        private readonly PlanPortalClient _client;
        /// <summary>
        /// Awaited before every server request, so each list, download or upload gets an identity
        /// at the time of the call.
        /// </summary>
        private readonly Func<Task<PortalIdentity>> _identity;
        /// <summary>
        /// Receives the record and a rendered page. The bitmap is disposed as soon as this delegate
        /// returns, so anything it keeps must be copied first.
        /// </summary>
        private readonly Action<PlanPortalRecord, Bitmap> _calibrate;
        private readonly string[] _levels;
        private readonly bool _canManage;
        /// <summary>
        /// Starts empty rather than null, so AcceptPlan and the grid code can run before the first
        /// load completes.
        /// </summary>
        private PlanPortalRecord[] _plans = new PlanPortalRecord[0];
        /// <summary>
        /// Normalises a level name for matching. For example, " Niveau r+1 " becomes "R+1", and
        /// null becomes the empty string.
        /// </summary>
        private static string LevelKey(string s) { return (s ?? "").Trim().Replace("Niveau ", "").Replace("niveau ","").ToUpperInvariant(); }
        private readonly Button _refresh = new Button { Text = "Actualiser", AutoSize = true };
        /// <summary>
        /// While true, RefreshPlans returns at once and CellClick ignores clicks.
        /// </summary>
        private bool _busy;

        internal event Action<PlanPortalRecord[]> PlansLoaded;
        internal PlanManagerForm(string projectTitle, IEnumerable<string> levels, PlanPortalClient client,
            Func<Task<PortalIdentity>> identity, bool canManage, Action<PlanPortalRecord,Bitmap> calibrate)
        {
            _client = client; _identity = identity; _calibrate = calibrate; _canManage = canManage;
            // Blank names are dropped, and duplicates that differ only in case are kept once, in
            // their first spelling.
            _levels = levels.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
            Text = "LANRILOR — Plans par niveau · " + projectTitle;
            Size = new Size(980, 640); MinimumSize = new Size(720, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(244, 247, 247); Font = new Font("Segoe UI", 9f); Padding = new Padding(12);
            var header = new Label { Dock = DockStyle.Top, Height = 64, Text = "PLANS ARCHITECTE · CALAGE NAVISWORKS\r\nUn PDF par niveau. Un nouvel indice conserve l'ancien PDF et nécessite un nouveau calage.", Padding = new Padding(0,8,0,8) };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name="level", HeaderText="Niveau", FillWeight=75f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name="reference", HeaderText="PDF · référence / indice / page", FillWeight=190f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name="state", HeaderText="Calage", FillWeight=70f });
            _grid.Columns.Add(new DataGridViewButtonColumn { Name="pdf", HeaderText="PDF", Text="Ajouter / remplacer", UseColumnTextForButtonValue=true, FillWeight=100f });
            _grid.Columns.Add(new DataGridViewButtonColumn { Name="calibrate", HeaderText="Superposition", Text="Caler visuellement", UseColumnTextForButtonValue=true, FillWeight=100f });
            _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235,241,241);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(13,50,55);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f); _grid.ColumnHeadersHeight = 38;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(217,235,236); _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(13,50,55);
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244,247,247); _grid.RowTemplate.Height=42; _grid.GridColor=Color.FromArgb(218,226,227);
            // CellContentClick is used so that only clicks on a cell's content, such as the
            // buttons, start an action.
            _grid.CellContentClick += CellClick;
            var bar = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=45 }; bar.Controls.Add(_refresh);
            _refresh.Click += async (_,__) => await RefreshPlans();
            // The Fill grid is added first, so docking lays it out last and it takes the space
            // left by the header, the button bar and the status label. The status label, added
            // last, sits below the bar.
            Controls.Add(_grid); Controls.Add(header); Controls.Add(bar); Controls.Add(_status);
            // The first load waits for Shown, so the form and its controls exist before the grid
            // is filled.
            Shown += async (_,__) => await RefreshPlans();
            _status.Text="Préparez une vue/coupe lisible du niveau dans Navisworks avant de caler. Aucun sujet BCF à créer pour le calage.";
        }

        internal async Task RefreshPlans()
        {
            if (_busy || IsDisposed) return;
            SetBusy(true, "Chargement des plans serveur…");
            try {
                // The list replaces _plans in full, so a plan deleted on the server disappears at
                // the next refresh.
                _plans = await _client.ListAsync(await _identity());
                // The form may have been closed during the awaits. Nothing is touched after that.
                if (IsDisposed) return;
                if (PlansLoaded != null) PlansLoaded(_plans);
                _grid.Rows.Clear();
                // Configured levels come first, then the server's levels. Only the first name for
                // each LevelKey is kept. For example, the configured name "Niveau R+1" and a plan
                // stored as "R+1" give one row, shown as "Niveau R+1". Levels that exist only on
                // the server are appended.
                foreach (var level in _levels.Concat(_plans.Select(p=>p.level)).GroupBy(LevelKey).Select(g=>g.First())) {
                    // If several records share a key, the first one in server order is shown.
                    var r = _plans.FirstOrDefault(x=>LevelKey(x.level)==LevelKey(level));
                    // A plan counts as aligned only when it has exactly three anchors. A missing
                    // plan or missing anchors give "À caler".
                    int row = _grid.Rows.Add(level, r==null?"Aucun PDF":r.reference+" · indice "+r.index+" · page "+r.page, r?.anchors?.Length==3?"Calé":"À caler");
                    // A null Tag marks a level without a PDF. CellClick relies on this.
                    _grid.Rows[row].Tag = r;
                }
                _status.Text = "Cliquez sur Ajouter / remplacer ou Caler visuellement, en face du niveau concerné.";
            } catch (Exception ex) { if (!IsDisposed) _status.Text = ex.Message; }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private async void CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks have negative indexes and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _busy) return;
            string column = _grid.Columns[e.ColumnIndex].Name;
            if (column!="pdf" && column!="calibrate") return;
            if (!_canManage) { _status.Text="Votre compte peut consulter les plans, mais pas les modifier."; return; }
            // The level sent to Upload is the displayed name, which may be the configured spelling
            // rather than the server's.
            string level = Convert.ToString(_grid.Rows[e.RowIndex].Cells["level"].Value);
            var plan = _grid.Rows[e.RowIndex].Tag as PlanPortalRecord;
            try {
                // Upload sets the busy state itself. Its exceptions, including a cancelled or
                // invalid entry, reach the catch below, and the outer finally clears the busy
                // state on every path.
                if (column=="pdf") { await Upload(level); return; }
                if (plan==null) { _status.Text="Ajoutez d'abord le PDF de ce niveau."; return; }
                SetBusy(true, "Préparation du PDF pour la superposition…");
                string cache = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANRILOR","BCF Manager","PlanCache");
                System.IO.Directory.CreateDirectory(cache);
                // A GUID in "N" format gives 32 hex digits with no dashes, so each download gets
                // its own file in the cache folder.
                string path = System.IO.Path.Combine(cache, Guid.NewGuid().ToString("N")+".pdf");
                try {
                    System.IO.File.WriteAllBytes(path, await _client.PdfAsync(await _identity(), plan.id));
                    // The page number stored in the record selects which page is rendered.
                    using (var bmp = await PlanPdfRenderer.RenderAsync(path, plan.page)) {
                        if (!IsDisposed) _calibrate(plan, bmp);
                    }
                } finally { try { System.IO.File.Delete(path); } catch { } }
            } catch (Exception ex) { PluginLog.Write("Gestion des plans : opération interrompue.", ex); if (!IsDisposed) _status.Text=ex.Message; }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private async Task Upload(string level)
        {
            using (var choose=new OpenFileDialog{Filter="Plan architecte PDF (*.pdf)|*.pdf",Title="PDF du niveau "+level})
            {
                // Cancelling the file picker returns before the form becomes busy.
                if (choose.ShowDialog(this)!=DialogResult.OK) return;
                using (var details=new Form { Text="LANRILOR — PDF · "+level, Size=new Size(500,260), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false })
                {
                    var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(14),WrapContents=false};
                    // The reference defaults to the chosen file's name without its extension.
                    var reference=new TextBox{Text=System.IO.Path.GetFileNameWithoutExtension(choose.FileName),Width=430,MaxLength=200};
                    var index=new TextBox{Text="0",Width=100,MaxLength=80};
                    var page=new NumericUpDown{Minimum=1,Maximum=10000,Value=1};
                    panel.Controls.Add(new Label{Text="Référence du plan",AutoSize=true}); panel.Controls.Add(reference);
                    var indexPageRow=new FlowLayoutPanel{Width=430,Height=35}; indexPageRow.Controls.Add(new Label{Text="Indice",AutoSize=true}); indexPageRow.Controls.Add(index); indexPageRow.Controls.Add(new Label{Text="Page",AutoSize=true}); indexPageRow.Controls.Add(page); panel.Controls.Add(indexPageRow);
                    var save=new Button{Text="Enregistrer ce PDF",AutoSize=true,DialogResult=DialogResult.OK}; panel.Controls.Add(save);
                    details.Controls.Add(panel); details.AcceptButton=save;
                    if (details.ShowDialog(this)!=DialogResult.OK) return;
                    // This check runs before SetBusy. The exception surfaces in the status label
                    // through CellClick's catch.
                    if (string.IsNullOrWhiteSpace(reference.Text)) throw new ArgumentException("Référence du plan requise.");
                    SetBusy(true,"Copie sécurisée du PDF…");
                    // Rendering and upload both read this private copy rather than the user's
                    // file.
                    string snapshot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanrilor-plan-upload-" + Guid.NewGuid().ToString("N") + ".pdf");
                    try {
                        // The limit is 50 × 1024 × 1024 = 52,428,800 bytes, measured on the chosen
                        // file before it is copied.
                        if (new System.IO.FileInfo(choose.FileName).Length>50L*1024L*1024L) throw new InvalidOperationException("PDF : 50 Mo maximum.");
                        System.IO.File.Copy(choose.FileName,snapshot,false);
                        // The preview is rendered from the selected page. It is passed to the
                        // upload and disposed once the upload returns.
                        _status.Text = "Création rapide de l'aperçu du plan…"; using (var bitmap=await PlanPdfRenderer.RenderAsync(snapshot,(int)page.Value))
                        {
                            // The progress callback updates the status label only while the form
                            // still exists.
                            var plan=await _client.UploadAsync(await _identity(),level,reference.Text.Trim(),index.Text.Trim(),(int)page.Value,snapshot,bitmap,m=>{if(!IsDisposed)_status.Text=m;});
                            // This updates _plans and notifies listeners before the grid is
                            // reloaded from the server.
                            AcceptPlan(plan);
                        }
                    } finally { try { System.IO.File.Delete(snapshot); } catch { } }
                    // SetBusy(false) must come first, because RefreshPlans does nothing while
                    // _busy is set. If the upload throws, this line is skipped, and CellClick's
                    // finally clears the busy state instead.
                    SetBusy(false); await RefreshPlans(); _status.Text="PDF enregistré. Préparez la vue de ce niveau, puis cliquez sur Caler visuellement.";
                }
            }
        }

        /// <summary>
        /// Callers can inject a plan. It replaces any plan whose LevelKey matches and is appended
        /// at the end. The grid itself is not rebuilt here.
        /// </summary>
        internal void AcceptPlan(PlanPortalRecord plan)
        {
            if (IsDisposed || plan==null) return;
            _plans=_plans.Where(p=>LevelKey(p.level)!=LevelKey(plan.level)).Concat(new[]{plan}).ToArray();
            if (PlansLoaded!=null) PlansLoaded(_plans);
        }
        /// <summary>
        /// Lets callers post a status message. The message is ignored once the form has been
        /// closed.
        /// </summary>
        internal void Message(string message) { if(!IsDisposed){_status.Text=message;} }
        /// <summary>
        /// Disables the grid and the refresh button while busy. A null message leaves the current
        /// status text in place.
        /// </summary>
        private void SetBusy(bool value,string message=null){_busy=value;_grid.Enabled=!value;_refresh.Enabled=!value;if(message!=null)_status.Text=message;}
    }
}
