/*
 * Manages coordination topics in the pane's shared _store from several entry points: a capture of
 * the current view, a batch of saved viewpoints, a bulk edit of one field, a decision note and a
 * BCF archive import. The handlers that change topics first check EnsureTopicEditingAllowed and
 * stop if it returns false. Most then call EnsureReady before using _navisworks or _repository.
 * Every path that changes data adds to or edits _store.Topics, then calls SaveProject(false), and
 * most finish with RefreshList. Topics made from saved viewpoints are tagged with SourceKind
 * "SavedViewpoint" and the viewpoint path, so a later batch can leave those views out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Color = System.Drawing.Color;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Refills the _lot combo box with the lots of the company whose name matches companyName,
        /// ignoring case. If no company matches, it lists every company's lots. Example: A has [Y,
        /// x] and B has [X, z]; "a" gives x, Y, while an unknown name gives x, Y, z, because X is
        /// dropped as a duplicate of x.
        /// </summary>
        private void PopulateLots(string companyName, string preferredLot)
        {
            // A missing store or company list gives an empty list, so the method still clears the
            // combo box instead of throwing.
            var companies = _store?.Companies ?? new List<LanrilorCompanyReference>();
            // Only the first company with a matching name is used; a null or empty companyName
            // matches no named company and falls through to the merged list.
            LanrilorCompanyReference selectedCompany = companies.FirstOrDefault(item => string.Equals(item.Name, companyName, StringComparison.CurrentCultureIgnoreCase));
            List<string> lots;
            // Null Lots collections count as empty in both branches, so a company with no lots
            // gives an empty list rather than an exception.
            if (selectedCompany != null)
                lots = (selectedCompany.Lots ?? new List<string>()).OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase).ToList();
            else
                lots = companies.SelectMany(item => item.Lots ?? new List<string>()).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Items are replaced, not merged, so lots from a previously chosen company never
            // remain in the list.
            _lot.Items.Clear();
            foreach (string value in lots)
                _lot.Items.Add(value);

            // An explicit preferredLot wins even when it is not in the list, because setting Text
            // on the editable combo keeps a free value. A single lot is picked automatically only
            // when a company matched; otherwise the field is blanked.
            if (!string.IsNullOrWhiteSpace(preferredLot))
                _lot.Text = preferredLot;
            else if (selectedCompany != null && lots.Count == 1)
                _lot.SelectedIndex = 0;
            else
                _lot.Text = string.Empty;
        }

        private void NewFromCurrentView(object sender, EventArgs e)
        {
            // EnsureReady sits inside the try so that if it throws, the error is reported through
            // ShowError instead of escaping the event handler.
            if (!EnsureTopicEditingAllowed()) return;

            try
            {
                EnsureReady();
                var captureResult = _navisworks.CaptureCurrent(_repository, null);
                // The empty first argument leaves the title to CreateTopic. The kind "Manual"
                // keeps this topic out of the saved-viewpoint exclusion in
                // BulkFromSavedViewpoints, which only looks at "SavedViewpoint" topics.
                var topic = this.CreateTopic(string.Empty, captureResult.Viewpoint);
                topic.SourceKind = "Manual";
                topic.SourceReference = "Vue courante Navisworks";
                _store.Topics.Add(topic);
                this.SaveProject(false);
                // Passing the new Guid asks the list to select the topic just created.
                this.RefreshList(topic.Guid, null);
                this.SetStatus("Sujet créé avec caméra, capture et sélection courante.");
            }
            catch (Exception ex)
            {
                this.ShowError("Création du sujet impossible", ex);
            }
        }

        /// <summary>
        /// Creates one topic for each pair of saved viewpoint and company/lot assignment chosen in
        /// a picker. Views that already have such a topic are left out of the picker first. The
        /// camera the user had before starting is put back afterwards, even when a capture fails.
        /// </summary>
        private void BulkFromSavedViewpoints(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;

            try
            {
                EnsureReady();
                // The exclusion set below passes both stored references and current viewpoint
                // paths through NormalizeSavedViewpointReference, so both sides are compared in
                // the same form and without regard to case.
                IList<SavedViewpointInfo> savedViewpoints = _navisworks.GetSavedViewpoints();

                // Une vue déjà convertie en sujet BCF est exclue de la proposition.
                HashSet<string> usedSources = new HashSet<string>(
                    (_store.Topics ?? new List<BcfTopic>())
                        .Where(topic => string.Equals(topic.SourceKind, "SavedViewpoint", StringComparison.OrdinalIgnoreCase))
                        .Select(topic => NormalizeSavedViewpointReference(topic.SourceReference))
                        .Where(reference => !string.IsNullOrWhiteSpace(reference)),
                    StringComparer.OrdinalIgnoreCase);

                var remainingViewpoints = savedViewpoints.Where(info => !usedSources.Contains(NormalizeSavedViewpointReference(info.Path))).ToList();
                // This count of views left out goes to the picker. Example: 10 saved views with 4
                // already used gives 6 offered and 4 skipped.
                int skippedCount = savedViewpoints.Count - remainingViewpoints.Count;

                if (remainingViewpoints.Count == 0)
                {
                    MessageBox.Show("Toutes les vues enregistrées disposent déjà d’un sujet BCF.", "Créer depuis les vues enregistrées", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (var picker = new SavedViewpointPicker(remainingViewpoints, _store.Companies, skippedCount))
                {
                    if (picker.ShowDialog(this.FindForm()) != DialogResult.OK)
                        return;

                    List<SavedViewpointInfo> selectedViewpoints = picker.SelectedItems;
                    List<BcfAssignment> assignments = picker.SelectedAssignments;
                    // A confirmed dialog with no views or no assignments ends the method silently,
                    // without saving or showing a message.
                    if (selectedViewpoints.Count == 0 || assignments.Count == 0)
                        return;

                    // The number of topics is the product of views and assignments; for example 3
                    // views with 2 assignments give 6 topics, each with one company and one lot.
                    int bulkCount = selectedViewpoints.Count * assignments.Count;
                    // With a single assignment the count equals the number of views chosen, so the
                    // extra confirmation is only asked for when topics will be duplicated.
                    if (assignments.Count > 1)
                    {
                        DialogResult confirmBulk = MessageBox.Show(
                            "Créer " + bulkCount + " sujets BCF unitaires ?\n\n" + selectedViewpoints.Count + " vue(s) seront déclinées selon " + assignments.Count + " affectation(s). Chaque sujet conservera une seule entreprise et un seul lot.",
                            "Confirmer la duplication",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                        if (confirmBulk != DialogResult.Yes) return;
                    }

                    // La vue initiale est restaurée une fois les captures terminées.
                    using (var initialViewpoint = _navisworks.CaptureViewpointCopy())
                    {
                        try
                        {
                            int createdCount = 0;
                            foreach (SavedViewpointInfo savedViewpoint in selectedViewpoints)
                            {
                                this.SetStatus("Capture de la vue — " + savedViewpoint.Path);
                                // DoEvents lets the status text repaint between captures, which
                                // can take a while for each view.
                                System.Windows.Forms.Application.DoEvents();

                                // Each saved view is captured once, and that one result is shared
                                // by all its assignments.
                                CaptureResult captureResult = _navisworks.CaptureSavedViewpoint(_repository, savedViewpoint);

                                for (int assignmentIndex = 0; assignmentIndex < assignments.Count; assignmentIndex++)
                                {
                                    BcfAssignment assignment = assignments[assignmentIndex];
                                    // The first assignment takes the captured viewpoint object
                                    // itself and every later one gets a CloneViewpoint copy, so no
                                    // two topics share one viewpoint instance.
                                    BcfViewpoint topicViewpoint = assignmentIndex == 0 ? captureResult.Viewpoint : CloneViewpoint(captureResult.Viewpoint);
                                    BcfTopic topic = CreateTopic(savedViewpoint.Viewpoint.DisplayName, topicViewpoint);
                                    topic.Description = string.Empty;
                                    topic.Labels = "Navisworks; Vue enregistrée";
                                    topic.SourceKind = "SavedViewpoint";
                                    // Storing the path here is what lets a later run of this
                                    // method recognise the view as already used and leave it out.
                                    topic.SourceReference = savedViewpoint.Path;
                                    // Company and AssignedTo are both set from the assignment, the
                                    // same pairing the bulk edit uses for the Company field.
                                    topic.Company = assignment.Company;
                                    topic.AssignedTo = assignment.Company;
                                    topic.Lot = assignment.Lot;
                                    _store.Topics.Add(topic);
                                    createdCount++;
                                }
                            }

                            // The project is saved once after the whole batch rather than once per
                            // topic.
                            this.SaveProject(false);
                            this.RefreshList(null, null);
                            this.SetStatus(createdCount + " sujet(s) BCF créés depuis les vues enregistrées.");
                        }
                        finally
                        {
                            // The restore runs in finally, so the user's original camera comes
                            // back after success and after an exception alike; the exception still
                            // reaches the outer catch.
                            _navisworks.Restore(initialViewpoint);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.ShowError("Création en masse impossible", ex);
            }
        }

        /// <summary>
        /// Applies one value for one chosen field to every topic selected in the list, using a
        /// dialog built in code. Every edited topic also gets its stage, modification date and
        /// author updated.
        /// </summary>
        private void EditSelectedTopics(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;

            List<BcfTopic> topics = this.GetSelectedTopics();
            // A single selection is refused here, so this path only edits groups of topics.
            if (topics.Count < 2)
            {
                MessageBox.Show("Sélectionnez au moins deux sujets dans le registre.", "Modification groupée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new Form
            {
                Text = "MODIFIER " + topics.Count + " SUJETS",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(560, 250),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96, 96)
            })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(24), BackColor = Color.White };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

                // The field picker is a fixed list, and the OptionItem values are the keys that
                // refreshValues and the switch below compare against.
                var field = new ComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                field.Items.AddRange(new object[]
                {
                    new OptionItem("TopicType", "Type"),
                    new OptionItem("Zone", "Zone / niveau"),
                    new OptionItem("Company", "Entreprise"),
                    new OptionItem("Lot", "Lot"),
                    new OptionItem("Status", "Statut"),
                    new OptionItem("Priority", "Priorité"),
                    new OptionItem("DueDate", "Échéance"),
                    new OptionItem("IncludeInReport", "Diffusion au compte rendu")
                });
                field.SelectedIndex = 0;

                // The value box starts as editable with autocomplete; refreshValues switches it to
                // a fixed list for the enumerated fields.
                var value = new ComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDown,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.ListItems
                };
                // ShowCheckBox lets the user uncheck the date, which clears the due date on every
                // topic instead of setting one.
                var dueDate = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Visible = false };
                var hint = new Label { Dock = DockStyle.Fill, ForeColor = LanrilorMuted, Text = "Une seule valeur sera appliquée aux sujets sélectionnés.", TextAlign = ContentAlignment.MiddleLeft };

                var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
                Button ok = ActionButton("Appliquer", null, true, false);
                ok.DialogResult = DialogResult.OK;
                Button cancel = ActionButton("Annuler", null, false, false);
                cancel.DialogResult = DialogResult.Cancel;
                buttonRow.Controls.Add(ok);
                buttonRow.Controls.Add(cancel);

                layout.Controls.Add(new Label { Text = "Champ", Dock = DockStyle.Fill, ForeColor = LanrilorMuted, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                layout.Controls.Add(field, 1, 0);
                layout.Controls.Add(new Label { Text = "Valeur", Dock = DockStyle.Fill, ForeColor = LanrilorMuted, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
                // The value box and the date picker share one cell; refreshValues shows exactly
                // one of them at a time.
                var valueHost = new Panel { Dock = DockStyle.Fill };
                valueHost.Controls.Add(value);
                valueHost.Controls.Add(dueDate);
                layout.Controls.Add(valueHost, 1, 1);
                layout.Controls.Add(hint, 1, 2);
                layout.Controls.Add(buttonRow, 0, 3);
                layout.SetColumnSpan(buttonRow, 2);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Shown += (_, __) => ResponsiveDialogLayout.FitToWorkingArea(dialog, new Size(560, 250), new Size(500, 240));

                // Rebuilds the value choices each time the field changes and clears any text from
                // the previous field. Only Zone, Company and Lot stay editable, so the user can
                // type a value that is not in the store.
                Action refreshValues = () =>
                {
                    string currentField = SelectedValue(field, "Zone");
                    value.Items.Clear();
                    value.Text = string.Empty;
                    dueDate.Visible = currentField == "DueDate";
                    value.Visible = !dueDate.Visible;
                    value.DropDownStyle = currentField == "TopicType" || currentField == "Status" || currentField == "Priority" || currentField == "IncludeInReport"
                        ? ComboBoxStyle.DropDownList
                        : ComboBoxStyle.DropDown;

                    if (currentField == "TopicType")
                    {
                        value.Items.AddRange(new object[]
                        {
                            new OptionItem("Clash", "Collision"),
                            new OptionItem("Issue", "Problème"),
                            new OptionItem("Request", "Demande"),
                            new OptionItem("Information", "Information")
                        });
                    }
                    else if (currentField == "Zone")
                    {
                        // The Zone, Company and Lot lists are plain strings without duplicates
                        // (ignoring case), so the text typed or chosen becomes the applied value.
                        value.Items.AddRange((_store.Areas ?? new List<string>()).Distinct(StringComparer.CurrentCultureIgnoreCase).Cast<object>().ToArray());
                    }
                    else if (currentField == "Company")
                    {
                        value.Items.AddRange((_store.Companies ?? new List<LanrilorCompanyReference>()).Select(company => company.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Cast<object>().ToArray());
                    }
                    else if (currentField == "Lot")
                    {
                        // Lots from all companies are offered here, so a bulk lot change is not
                        // checked against each topic's company.
                        value.Items.AddRange((_store.Companies ?? new List<LanrilorCompanyReference>())
                            .SelectMany(company => company.Lots ?? new List<string>())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .Cast<object>()
                            .ToArray());
                    }
                    else if (currentField == "Status")
                    {
                        value.Items.AddRange(new object[]
                        {
                            new OptionItem("Active", "Ouvert"),
                            new OptionItem("InProgress", "En cours"),
                            new OptionItem("Resolved", "Résolu"),
                            new OptionItem("Closed", "Fermé")
                        });
                    }
                    else if (currentField == "Priority")
                    {
                        value.Items.AddRange(new object[]
                        {
                            new OptionItem("Critical", "Critique"),
                            new OptionItem("High", "Haute"),
                            new OptionItem("Normal", "Normale"),
                            new OptionItem("Low", "Basse")
                        });
                    }
                    else if (currentField == "IncludeInReport")
                    {
                        value.Items.AddRange(new object[] { new OptionItem("true", "Inclure"), new OptionItem("false", "Ne pas inclure") });
                    }

                    // Fixed lists start on their first entry so that Apply always has a value;
                    // editable lists stay blank until the user types or picks one.
                    if (value.Items.Count > 0 && value.DropDownStyle == ComboBoxStyle.DropDownList)
                        value.SelectedIndex = 0;
                    hint.Text = currentField == "DueDate"
                        ? "Décochez la date pour effacer l’échéance des sujets sélectionnés."
                        : "Une seule valeur sera appliquée aux " + topics.Count + " sujets sélectionnés.";
                };
                // SelectedIndex was set before this handler was attached, so the initial
                // population has to be done by the explicit call that follows.
                field.SelectedIndexChanged += (_, __) => refreshValues();
                refreshValues();
                if (dialog.ShowDialog(this.FindForm()) != DialogResult.OK)
                    return;

                string selectedField = SelectedValue(field, "Zone");
                // Enumerated fields hold OptionItem entries, which are read through SelectedValue;
                // typed or string entries use the trimmed text. Example: picking "Résolu" stores
                // "Resolved".
                string selectedValue = value.SelectedItem is OptionItem ? SelectedValue(value, string.Empty) : value.Text.Trim();
                // Only the due date may be empty, since an unchecked date is how it is cleared;
                // any other blank value stops the edit before any topic is changed.
                if (selectedField != "DueDate" && string.IsNullOrWhiteSpace(selectedValue))
                {
                    MessageBox.Show("Renseignez la valeur à appliquer.", "Modification groupée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (BcfTopic topic in topics)
                {
                    switch (selectedField)
                    {
                        case "TopicType": topic.TopicType = selectedValue; break;
                        case "Zone": topic.Zone = selectedValue; break;
                        // Changing the company also reassigns the topic to that company, matching
                        // how BulkFromSavedViewpoints fills both properties.
                        case "Company": topic.Company = selectedValue; topic.AssignedTo = selectedValue; break;
                        case "Lot": topic.Lot = selectedValue; break;
                        case "Status": topic.Status = selectedValue; break;
                        case "Priority": topic.Priority = selectedValue; break;
                        // The picker's local value is stored converted to UTC; an unchecked box
                        // stores null.
                        case "DueDate": topic.DueDate = dueDate.Checked ? dueDate.Value.ToUniversalTime() : (DateTime?)null; break;
                        case "IncludeInReport": topic.IncludeInReport = string.Equals(selectedValue, "true", StringComparison.OrdinalIgnoreCase); break;
                    }
                    // The stage is reset to the normalized project phase for every edited topic,
                    // whichever field was chosen.
                    topic.Stage = NormalizePhase(_store.Phase);
                    topic.ModifiedDate = DateTime.UtcNow;
                    topic.ModifiedAuthor = CurrentAuthor;
                }

                this.SaveProject(false);
                // The first selected topic is reselected after the refresh.
                this.RefreshList(topics[0].Guid, null);
                this.SetStatus("Modification appliquée à " + topics.Count + " sujets.");
            }
        }

        /// <summary>
        /// Edits the free-text decision of the single selected topic in a multi-line dialog and
        /// saves it at once. Nothing happens when no topic is selected.
        /// </summary>
        private void EditDecision(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;

            BcfTopic topic = this.GetSelectedTopic();
            if (topic == null) return;

            using (var dialog = new Form
            {
                Text = "CONSIGNER UNE DÉCISION",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(620, 300),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96, 96)
            })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(24), BackColor = Color.White };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
                layout.Controls.Add(new Label { Text = "Optionnel — à utiliser lorsqu’une décision formelle doit rester attachée au sujet.", Dock = DockStyle.Fill, ForeColor = LanrilorMuted, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                // The box opens on the existing decision, with null shown as empty, so confirming
                // without changes keeps the text.
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = topic.Decision ?? string.Empty };
                layout.Controls.Add(text, 0, 1);
                var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                Button ok = ActionButton("Enregistrer la décision", null, true, false);
                ok.DialogResult = DialogResult.OK;
                Button cancel = ActionButton("Annuler", null, false, false);
                cancel.DialogResult = DialogResult.Cancel;
                buttonRow.Controls.Add(ok);
                buttonRow.Controls.Add(cancel);
                layout.Controls.Add(buttonRow, 0, 2);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Shown += (_, __) => ResponsiveDialogLayout.FitToWorkingArea(dialog, new Size(620, 300), new Size(540, 280));
                if (dialog.ShowDialog(this.FindForm()) != DialogResult.OK) return;
                // Trimming means an entry of only whitespace is saved as empty, which the status
                // below reports as a removed decision.
                topic.Decision = text.Text.Trim();
                // The pane's _decision box is updated directly so it matches the stored value
                // without a list refresh.
                _decision.Text = topic.Decision;
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                this.SaveProject(false);
                this.SetStatus(string.IsNullOrWhiteSpace(topic.Decision) ? "Décision retirée du sujet." : "Décision consignée dans le sujet.");
            }
        }

        /// <summary>
        /// Reads topics from a chosen BCF archive through BcfZipService, adds them to the store
        /// with fresh indexes and reports the count and any warnings.
        /// </summary>
        private void ImportBcf(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;

            try
            {
                EnsureReady();
                using (var dialog = new OpenFileDialog())
                {
                    // The first filter entry accepts both .bcfzip and .bcf, and "all files" is
                    // offered as a second entry.
                    dialog.Filter = "BCFZIP (*.bcfzip;*.bcf)|*.bcfzip;*.bcf|Tous les fichiers (*.*)|*.*";
                    dialog.Multiselect = false;
                    if (dialog.ShowDialog(this.FindForm()) != DialogResult.OK)
                        return;

                    // The service is given the repository's assets path, so any files it extracts
                    // go there.
                    var importer = new BcfZipService(_repository.AssetsPath);
                    BcfImportResult result = importer.Import(dialog.FileName);

                    // Un GUID déjà présent est régénéré pour éviter que deux
                    // sujets distincts ne soient fusionnés.
                    foreach (BcfTopic topic in result.Topics)
                    {
                        // The Guid is checked only against topics already in the store, ignoring
                        // case; a match gets a new hyphenated Guid so the two topics stay
                        // separate.
                        if (_store.Topics.Any(t => string.Equals(t.Guid, topic.Guid, StringComparison.OrdinalIgnoreCase)))
                            topic.Guid = Guid.NewGuid().ToString("D");
                        // Every imported topic is renumbered with NextIndex, so numbers from the
                        // archive never clash with local ones.
                        topic.Index = this.NextIndex();
                        _store.Topics.Add(topic);
                    }

                    this.SaveProject(false);
                    this.RefreshList(null, null);
                    string message = result.Topics.Count + " sujet(s) importé(s).";
                    // At most the first eight warnings are listed, and any warning switches the
                    // message icon from information to warning.
                    if (result.Warnings.Count > 0)
                        message += Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(8));
                    MessageBox.Show(message, "Import BCF", MessageBoxButtons.OK, result.Warnings.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                this.ShowError("Import BCF impossible", ex);
            }
        }
    }
}
