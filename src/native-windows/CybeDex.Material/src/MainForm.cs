using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CybeDex.Material.Native
{
    /// <summary>
    /// One form owns the whole session: the input controls, the latest evidence set and the list of
    /// completed runs, all of which live only in memory until exported.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette used by the form, the framed panels and the dialogs; the PDF output uses
        /// its own RGB strings instead.
        /// </summary>
        private static readonly Color ShellBlack = Color.FromArgb(9, 9, 9);
        private static readonly Color PanelBlack = Color.FromArgb(18, 18, 18);
        private static readonly Color PanelEdge = Color.FromArgb(48, 48, 48);
        private static readonly Color TextPrimary = Color.FromArgb(245, 245, 245);
        private static readonly Color TextMuted = Color.FromArgb(160, 160, 160);
        private static readonly Color AccentRed = Color.FromArgb(220, 38, 38);
        private static readonly Color DeepRed = Color.FromArgb(127, 29, 29);

        private readonly TextBox caseTextBox = new TextBox();
        private readonly TextBox analystTextBox = new TextBox();
        private readonly TextBox locationTextBox = new TextBox();
        private readonly TextBox notesTextBox = new TextBox();
        private readonly CheckBox deepCollectionCheckBox = new CheckBox();
        private readonly ComboBox areaCombo = new ComboBox();
        private readonly Label summaryLabel = new Label();
        private readonly Label countLabel = new Label();
        private readonly Label progressLabel = new Label();
        private readonly ThemedProgressBar progressBar = new ThemedProgressBar();
        private readonly Button collectButton = new Button();
        private readonly Button copyButton = new Button();
        private readonly Button exportMdButton = new Button();
        private readonly Button exportPdfButton = new Button();
        private readonly Button historyButton = new Button();
        private readonly Button helpButton = new Button();
        private readonly Panel resultPanel = new RepaintPanel();
        private readonly ThemedOutputBox outputBox = new ThemedOutputBox();
        /// <summary>
        /// Rows shown in the output box and used for reports; it is replaced wholesale on the UI
        /// thread at each progress update and at the end of a run, never appended to piecemeal.
        /// </summary>
        private readonly List<EvidenceRecord> lastEvidence = new List<EvidenceRecord>();
        /// <summary>
        /// One entry per finished run in this session, in completion order; BuildComparison reads
        /// its last element as the previous run.
        /// </summary>
        private readonly List<CollectionRun> runHistory = new List<CollectionRun>();

        /// <summary>
        /// Null until the first run completes; BuildReportLines returns an empty list while it is
        /// null, which the copy and export actions treat as "nothing to export".
        /// </summary>
        private CollectionRun lastRun;
        /// <summary>
        /// Guards against a second run starting while one is in flight; it is set and cleared on
        /// the UI thread, including by the error path in PostToUi.
        /// </summary>
        private bool running;

        public MainForm()
        {
            Text = "CybeDex Material";
            MinimumSize = new Size(1120, 720);
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ShellBlack;
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            // The icon must be set before BuildLayout, because the header PictureBox is filled
            // from Icon.ToBitmap().
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // KeyPreview lets the F5, F1 and Ctrl+C shortcuts in MainFormKeyDown fire while focus
            // is inside a child text box or combo box.
            KeyPreview = true;
            KeyDown += MainFormKeyDown;

            BuildLayout();
            RenderEmptyState();
        }

        /// <summary>
        /// Lays out four stacked rows in a single-column table: a 100 px header, a 228 px row with
        /// the case, scope and summary panels, a 74 px progress row, and a result row that takes
        /// all remaining height.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = BackColor;
            root.Padding = new Padding(26, 22, 26, 22);
            root.RowCount = 4;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 228));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.ColumnCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed 560 px right column holds the two rows of header buttons; the title takes
            // whatever width is left.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));
            header.BackColor = BackColor;
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel titleGrid = new TableLayoutPanel();
            titleGrid.Dock = DockStyle.Fill;
            titleGrid.ColumnCount = 2;
            titleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            titleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleGrid.BackColor = BackColor;
            header.Controls.Add(titleGrid, 0, 0);

            PictureBox icon = new PictureBox();
            icon.Width = 44;
            icon.Height = 44;
            icon.Margin = new Padding(0, 2, 14, 0);
            icon.SizeMode = PictureBoxSizeMode.StretchImage;
            icon.Image = Icon.ToBitmap();
            titleGrid.Controls.Add(icon, 0, 0);

            FlowLayoutPanel titleText = new FlowLayoutPanel();
            titleText.Dock = DockStyle.Fill;
            titleText.FlowDirection = FlowDirection.TopDown;
            titleText.WrapContents = false;
            titleText.BackColor = BackColor;
            titleGrid.Controls.Add(titleText, 1, 0);

            Label title = new Label();
            title.Text = "CybeDex Material";
            title.AutoSize = true;
            title.ForeColor = TextPrimary;
            title.BackColor = BackColor;
            title.Font = new Font("Segoe UI", 28F, FontStyle.Bold, GraphicsUnit.Point);
            title.Margin = new Padding(0);
            titleText.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "INCIDENT MATERIAL COLLECTION  |  AUTHORIZED BLUE + RED TEAM USE";
            subtitle.AutoSize = true;
            subtitle.ForeColor = TextMuted;
            subtitle.BackColor = BackColor;
            subtitle.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point);
            subtitle.Margin = new Padding(2, 0, 0, 0);
            titleText.Controls.Add(subtitle);

            TableLayoutPanel actionGrid = new TableLayoutPanel();
            actionGrid.Dock = DockStyle.Fill;
            actionGrid.RowCount = 2;
            actionGrid.ColumnCount = 1;
            actionGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            actionGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            actionGrid.BackColor = BackColor;
            actionGrid.Padding = new Padding(0, 6, 0, 0);
            header.Controls.Add(actionGrid, 1, 0);

            // Both rows flow right to left, so the first button added (Collect) sits at the far
            // right edge and later buttons stack leftward from it.
            FlowLayoutPanel actionsTop = HeaderActionRow();
            FlowLayoutPanel actionsBottom = HeaderActionRow();
            actionGrid.Controls.Add(actionsTop, 0, 0);
            actionGrid.Controls.Add(actionsBottom, 0, 1);

            collectButton.Text = "Collect";
            StyleHeaderButton(collectButton, true, 96);
            // The button handlers only dispatch; every action checks its own preconditions, such
            // as a run already in progress or no completed run to export.
            collectButton.Click += delegate { RunCollection(); };
            actionsTop.Controls.Add(collectButton);

            exportPdfButton.Text = "PDF";
            StyleHeaderButton(exportPdfButton, false, 86);
            // The PDF button is restyled after StyleHeaderButton so it takes the accent colours of
            // a primary button while keeping its own width.
            exportPdfButton.BackColor = AccentRed;
            exportPdfButton.FlatAppearance.BorderColor = Color.FromArgb(248, 113, 113);
            exportPdfButton.Click += delegate { ExportPdf(); };
            actionsTop.Controls.Add(exportPdfButton);

            exportMdButton.Text = "MD";
            StyleHeaderButton(exportMdButton, false, 76);
            exportMdButton.Click += delegate { ExportMarkdown(); };
            actionsTop.Controls.Add(exportMdButton);

            copyButton.Text = "Copy";
            StyleHeaderButton(copyButton, false, 82);
            copyButton.Click += delegate { CopyReport(); };
            actionsTop.Controls.Add(copyButton);

            historyButton.Text = "History";
            StyleHeaderButton(historyButton, false, 92);
            historyButton.Click += delegate { ShowHistory(); };
            actionsTop.Controls.Add(historyButton);

            helpButton.Text = "Help";
            StyleHeaderButton(helpButton, false, 78);
            helpButton.Click += delegate { ShowHelp(); };
            actionsBottom.Controls.Add(helpButton);

            TableLayoutPanel controlsGrid = new TableLayoutPanel();
            controlsGrid.Dock = DockStyle.Fill;
            controlsGrid.ColumnCount = 3;
            controlsGrid.RowCount = 1;
            // The two fixed widths (430 px case, 370 px scope) leave the percentage column, the
            // summary text, to absorb any extra window width.
            controlsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            controlsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 370));
            controlsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            controlsGrid.BackColor = BackColor;
            controlsGrid.Padding = new Padding(0, 8, 0, 12);
            root.Controls.Add(controlsGrid, 0, 1);

            Panel casePanel = FramedPanel();
            casePanel.Padding = new Padding(16, 12, 16, 12);
            controlsGrid.Controls.Add(casePanel, 0, 0);
            BuildCasePanel(casePanel);

            Panel scopePanel = FramedPanel();
            scopePanel.Margin = new Padding(14, 0, 0, 0);
            scopePanel.Padding = new Padding(16, 12, 16, 12);
            controlsGrid.Controls.Add(scopePanel, 1, 0);
            BuildScopePanel(scopePanel);

            Panel triagePanel = FramedPanel();
            triagePanel.Margin = new Padding(14, 0, 0, 0);
            triagePanel.Padding = new Padding(16, 14, 16, 14);
            controlsGrid.Controls.Add(triagePanel, 2, 0);

            summaryLabel.Dock = DockStyle.Fill;
            summaryLabel.ForeColor = TextPrimary;
            summaryLabel.BackColor = PanelBlack;
            summaryLabel.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            summaryLabel.Text = "Add case context, choose collection depth, then click Collect. Material gathers read-only local evidence for triage and reporting.";
            summaryLabel.TextAlign = ContentAlignment.MiddleLeft;
            triagePanel.Controls.Add(summaryLabel);

            Panel progressPanel = FramedPanel();
            progressPanel.Padding = new Padding(22, 10, 18, 10);
            progressPanel.Margin = new Padding(0, 0, 0, 12);
            root.Controls.Add(progressPanel, 0, 2);
            BuildProgressPanel(progressPanel);

            // resultPanel is a RepaintPanel so the docked output box fills it; AutoScroll is off
            // because the output box handles its own scrolling of long text.
            resultPanel.Dock = DockStyle.Fill;
            resultPanel.AutoScroll = false;
            resultPanel.BackColor = BackColor;
            resultPanel.Padding = new Padding(0, 0, 0, 0);
            BuildOutputPanel();
            root.Controls.Add(resultPanel, 0, 3);
        }

        /// <summary>
        /// Both header rows share these settings; RightToLeft flow with wrapping lets buttons move
        /// to another line if the 560 px column is too narrow.
        /// </summary>
        private FlowLayoutPanel HeaderActionRow()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                BackColor = BackColor
            };
        }

        /// <summary>
        /// Grid rows are title (22), three 30 px metadata rows, a stretching notes row and an 8 px
        /// bottom spacer; the notes box is the one field that grows with the panel height.
        /// </summary>
        private void BuildCasePanel(Panel host)
        {
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.RowCount = 6;
            grid.ColumnCount = 2;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            grid.BackColor = PanelBlack;
            host.Controls.Add(grid);

            Label title = SmallTitle("Case");
            grid.Controls.Add(title, 0, 0);
            grid.SetColumnSpan(title, 2);

            AddMetadataRow(grid, "Name", caseTextBox, 1, "Incident Triage");
            // The defaults come from the current Windows user and machine name; RunCollection
            // falls back to the same values if these boxes are emptied.
            AddMetadataRow(grid, "Analyst", analystTextBox, 2, Environment.UserName);
            AddMetadataRow(grid, "Location", locationTextBox, 3, Environment.MachineName);

            Label notesLabel = MetadataLabel("Notes");
            grid.Controls.Add(notesLabel, 0, 4);
            notesTextBox.Dock = DockStyle.Fill;
            notesTextBox.Multiline = true;
            notesTextBox.ScrollBars = ScrollBars.Vertical;
            notesTextBox.BorderStyle = BorderStyle.FixedSingle;
            notesTextBox.BackColor = Color.FromArgb(28, 28, 28);
            notesTextBox.ForeColor = TextPrimary;
            notesTextBox.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            notesTextBox.Margin = new Padding(0, 2, 0, 0);
            grid.Controls.Add(notesTextBox, 1, 4);
        }

        /// <summary>
        /// The collection depth checkbox starts checked, so a first run uses extended mode (command
        /// lines and event logs) unless the operator clears it.
        /// </summary>
        private void BuildScopePanel(Panel host)
        {
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.RowCount = 6;
            grid.ColumnCount = 1;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.BackColor = PanelBlack;
            host.Controls.Add(grid);

            grid.Controls.Add(SmallTitle("Collection"), 0, 0);

            deepCollectionCheckBox.Text = "Extended evidence";
            deepCollectionCheckBox.Checked = true;
            deepCollectionCheckBox.Dock = DockStyle.Fill;
            deepCollectionCheckBox.ForeColor = TextMuted;
            deepCollectionCheckBox.BackColor = PanelBlack;
            deepCollectionCheckBox.Font = new Font("Segoe UI", 8.8F, FontStyle.Regular, GraphicsUnit.Point);
            grid.Controls.Add(deepCollectionCheckBox, 0, 1);

            countLabel.Dock = DockStyle.Fill;
            countLabel.ForeColor = TextPrimary;
            countLabel.BackColor = PanelBlack;
            countLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            countLabel.Text = "No collection yet";
            countLabel.TextAlign = ContentAlignment.MiddleLeft;
            grid.Controls.Add(countLabel, 0, 2);

            grid.Controls.Add(SmallTitle("View"), 0, 3);

            areaCombo.Dock = DockStyle.Fill;
            areaCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            areaCombo.BackColor = Color.FromArgb(28, 28, 28);
            areaCombo.ForeColor = TextPrimary;
            areaCombo.FlatStyle = FlatStyle.Flat;
            // Every entry except "All evidence" must equal an EvidenceRecord.Area string exactly,
            // because RenderEvidence filters with a plain string comparison.
            areaCombo.Items.AddRange(new object[] { "All evidence", "System", "Network", "Processes", "Startup", "Services", "Event Logs", "Collection" });
            areaCombo.SelectedIndex = 0;
            // Changing the view only re-renders lastEvidence; it never starts a new collection.
            areaCombo.SelectedIndexChanged += delegate { RenderEvidence(); };
            grid.Controls.Add(areaCombo, 0, 4);
        }

        private void BuildOutputPanel()
        {
            outputBox.Dock = DockStyle.Fill;
            outputBox.SetOutput("Ready for local incident material collection. Nothing runs until Collect is clicked.");
            resultPanel.Controls.Add(outputBox);
        }

        /// <summary>
        /// Children are positioned by hand rather than docked, so LayoutProgressPanel runs once now
        /// and again on every resize of the host panel.
        /// </summary>
        private void BuildProgressPanel(Panel host)
        {
            Label title = SmallTitle("Progress");
            title.Dock = DockStyle.None;
            title.Location = new Point(0, 0);
            title.Size = new Size(96, 24);
            host.Controls.Add(title);

            progressLabel.ForeColor = TextMuted;
            progressLabel.BackColor = PanelBlack;
            progressLabel.Font = new Font("Segoe UI", 8.8F, FontStyle.Regular, GraphicsUnit.Point);
            progressLabel.Text = "Ready. Collection steps will appear here.";
            progressLabel.TextAlign = ContentAlignment.MiddleLeft;
            progressLabel.AutoEllipsis = false;
            progressLabel.UseCompatibleTextRendering = false;
            host.Controls.Add(progressLabel);

            host.Controls.Add(progressBar);

            host.Resize += delegate { LayoutProgressPanel(host, title); };
            LayoutProgressPanel(host, title);
        }

        /// <summary>
        /// Places the title at the left, the status label to its right and the progress bar on a
        /// second line below both. With a host 1000 px wide, the label gets 1000 - 18 - 100 - 28 =
        /// 854 px and the bar 1000 - 18 - 16 = 966 px; both widths are clamped to at least 80 px.
        /// </summary>
        private void LayoutProgressPanel(Panel host, Label title)
        {
            int left = 18;
            int labelWidth = 100;
            title.Location = new Point(left, 2);
            title.Size = new Size(labelWidth, 24);

            progressLabel.Location = new Point(left + labelWidth + 10, 1);
            progressLabel.Size = new Size(Math.Max(80, host.ClientSize.Width - left - labelWidth - 28), 26);

            progressBar.Location = new Point(left, 34);
            progressBar.Size = new Size(Math.Max(80, host.ClientSize.Width - left - 16), 13);
        }

        /// <summary>
        /// Pairs a muted label in column 0 with a themed text box in column 1 of the given row and
        /// seeds the box with the fallback text.
        /// </summary>
        private void AddMetadataRow(TableLayoutPanel grid, string label, TextBox textBox, int row, string fallback)
        {
            grid.Controls.Add(MetadataLabel(label), 0, row);
            textBox.Dock = DockStyle.Fill;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = Color.FromArgb(28, 28, 28);
            textBox.ForeColor = TextPrimary;
            textBox.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            textBox.Text = fallback;
            textBox.Margin = new Padding(0, 1, 0, 3);
            grid.Controls.Add(textBox, 1, row);
        }

        private Label MetadataLabel(string value)
        {
            return new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                BackColor = PanelBlack,
                Font = new Font("Consolas", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Section titles are upper-cased here, so callers pass mixed-case text such as "Case" and
        /// get "CASE".
        /// </summary>
        private Label SmallTitle(string value)
        {
            return new Label
            {
                Text = value.ToUpperInvariant(),
                Dock = DockStyle.Fill,
                ForeColor = AccentRed,
                BackColor = PanelBlack,
                Font = new Font("Consolas", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Returns a docked dark panel that, on each Paint, draws a 1 px grey border and a 4 px
        /// dark-red strip down its left edge; the strip is drawn after the border, so it covers the
        /// left border line.
        /// </summary>
        private static Panel FramedPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = PanelBlack;
            panel.Margin = new Padding(0);
            panel.Paint += delegate (object sender, PaintEventArgs e)
            {
                // Width - 1 and Height - 1 keep the right and bottom border lines inside the
                // client area; drawing at Width would fall one pixel outside.
                using (Pen border = new Pen(PanelEdge, 1F)) { e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1); }
                using (SolidBrush accent = new SolidBrush(DeepRed)) { e.Graphics.FillRectangle(accent, 0, 0, 4, panel.Height); }
            };
            return panel;
        }

        /// <summary>
        /// Gives every header button the same 38 px height and spacing; primary buttons get the red
        /// fill and lighter red border, others a dark fill with the panel edge colour.
        /// </summary>
        private void StyleHeaderButton(Button button, bool primary, int width)
        {
            button.Width = width;
            button.Height = 38;
            button.Margin = new Padding(8, 0, 0, 8);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(248, 113, 113) : PanelEdge;
            button.BackColor = primary ? AccentRed : Color.FromArgb(28, 28, 28);
            button.ForeColor = TextPrimary;
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Each shortcut marks the key handled and returns, so at most one action runs per key
        /// press.
        /// </summary>
        private void MainFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                RunCollection();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F1)
            {
                ShowHelp();
                e.Handled = true;
                return;
            }
            // The same method backs the Copy button, so Ctrl+C copies the Markdown report and
            // shows the same "run a collection first" message when no run has finished.
            if (e.Control && e.KeyCode == Keys.C)
            {
                CopyReport();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread: it resets the display, snapshots the form inputs into a
        /// CollectionContext, then hands the work to the thread pool. The worker's final result
        /// comes back through PostToUi, which restores the button and clears running.
        /// </summary>
        private void RunCollection()
        {
            // The flag, not just the disabled button, blocks re-entry, because the F5 shortcut
            // calls this method directly.
            if (running) return;

            running = true;
            collectButton.Enabled = false;
            progressBar.ProgressValue = 0;
            progressBar.Invalidate();
            progressLabel.Text = "Starting local collection...";
            summaryLabel.Text = "Collecting local incident material...";
            countLabel.Text = "Collection running";
            lastEvidence.Clear();
            outputBox.SetOutput("Starting collection..." + Environment.NewLine);
            // Pumps pending messages so the reset labels and progress bar paint before the worker
            // starts posting updates.
            Application.DoEvents();

            // The context is built here on the UI thread so the worker never reads the text boxes
            // or the checkbox itself. Blank case, analyst and location fall back to defaults,
            // while notes are only trimmed and may be empty.
            CollectionContext context = new CollectionContext(
                Clean(caseTextBox.Text, "Incident Triage"),
                Clean(analystTextBox.Text, Environment.UserName),
                Clean(locationTextBox.Text, Environment.MachineName),
                notesTextBox.Text.Trim(),
                deepCollectionCheckBox.Checked);

            ThreadPool.QueueUserWorkItem(delegate
            {
                DateTime started = DateTime.Now;
                List<EvidenceRecord> evidence = new List<EvidenceRecord>();
                bool failed = false;
                string failure = string.Empty;

                try
                {
                    // The collectors wrap their own queries in try/catch, so this catch is reached
                    // by exceptions thrown outside those blocks. When it is, evidence is still the
                    // empty list created above, and the run ends with the error row alone; earlier
                    // progress rows are dropped.
                    evidence = CollectEvidence(context);
                }
                catch (Exception ex)
                {
                    failed = true;
                    failure = ex.Message;
                    evidence.Add(new EvidenceRecord("Collection", "Collection Error", ex.GetType().Name, ex.Message, "Alert"));
                }

                // BeginInvoke queues delegates in order, so this completion update runs after
                // every progress update the worker posted before it.
                PostToUi(delegate
                {
                    lastEvidence.Clear();
                    lastEvidence.AddRange(evidence);
                    // The severity counts read lastEvidence, so they must follow the AddRange
                    // above.
                    int noted = CountSeverity("Noted");
                    int review = CountSeverity("Review");
                    int alert = CountSeverity("Alert");
                    // BuildComparison is called before the new run is added to runHistory, so it
                    // compares against the previous run rather than against itself.
                    string comparison = BuildComparison(noted, review, alert);
                    lastRun = new CollectionRun(started, context.CaseName, context.Analyst, context.Location, context.Notes, context.DeepCollection, noted, review, alert, comparison);
                    runHistory.Add(lastRun);

                    summaryLabel.Text = failed
                        ? "Collection stopped safely. " + failure
                        : "Collection complete. " + noted + " noted, " + review + " review, " + alert + " alert. " + comparison;
                    countLabel.Text = lastEvidence.Count + " evidence rows";
                    progressBar.ProgressValue = 100;
                    progressBar.Invalidate();
                    progressLabel.Text = failed ? "Stopped. Error captured in evidence." : "Finished. Evidence is ready.";
                    RenderEvidence();
                    collectButton.Enabled = true;
                    running = false;
                });
            });
        }

        /// <summary>
        /// Runs on the worker thread and appends each area's rows to one list in a fixed order:
        /// case header, system, network, processes, startup, services, optional events, then the
        /// report ID. Each step is bracketed by progress posts whose percentages only increase,
        /// from 4 to 99; the completion handler sets 100.
        /// </summary>
        private List<EvidenceRecord> CollectEvidence(CollectionContext context)
        {
            List<EvidenceRecord> records = new List<EvidenceRecord>();
            PublishCollectionState(4, "Recording case metadata...", records);
            AddCollectionHeader(records, context);
            PublishCollectionState(10, "Case metadata captured.", records);

            PublishCollectionState(18, "Collecting system identity...", records);
            CollectSystem(records);
            PublishCollectionState(28, "System identity collected.", records);

            PublishCollectionState(34, "Collecting network evidence...", records);
            CollectNetwork(records);
            PublishCollectionState(44, "Network evidence collected.", records);

            PublishCollectionState(50, "Collecting process inventory...", records);
            CollectProcesses(records, context.DeepCollection);
            PublishCollectionState(62, "Process inventory collected.", records);

            PublishCollectionState(66, "Collecting startup entries...", records);
            CollectStartup(records);
            PublishCollectionState(74, "Startup entries collected.", records);

            PublishCollectionState(80, "Collecting service inventory...", records);
            CollectServices(records);
            PublishCollectionState(88, "Service inventory collected.", records);

            // Event logs are read only in extended mode; standard mode jumps from 88 to 98
            // percent.
            if (context.DeepCollection)
            {
                PublishCollectionState(92, "Collecting recent warning/error events...", records);
                CollectEvents(records);
                PublishCollectionState(96, "Recent event evidence collected.", records);
            }

            PublishCollectionState(98, "Creating report identifier...", records);
            // The ID is hashed from the rows collected so far, so the Report ID row itself is not
            // part of its own hash.
            records.Add(new EvidenceRecord("Collection", "Report ID", CreateReportId(records), "Hash-derived identifier for this in-session evidence set.", "Noted"));
            PublishCollectionState(99, "Report identifier created.", records);

            return records;
        }

        /// <summary>
        /// Writes five "Collection" rows from the operator-supplied context; the Started timestamp
        /// is taken from the local clock when this method runs.
        /// </summary>
        private void AddCollectionHeader(List<EvidenceRecord> records, CollectionContext context)
        {
            records.Add(new EvidenceRecord("Collection", "Case", context.CaseName, "Operator-provided case name.", "Noted"));
            records.Add(new EvidenceRecord("Collection", "Analyst", context.Analyst, "Operator-provided analyst name.", "Noted"));
            records.Add(new EvidenceRecord("Collection", "Location", context.Location, "Operator-provided location or host label.", "Noted"));
            records.Add(new EvidenceRecord("Collection", "Depth", context.DeepCollection ? "Extended" : "Standard", "Extended mode adds process command lines and recent event-log review where available.", "Noted"));
            records.Add(new EvidenceRecord("Collection", "Started", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Local collection timestamp.", "Noted"));
        }

        /// <summary>
        /// Called from the worker thread. It copies the list because the worker keeps appending to
        /// records while the UI thread reads the copy. The first call, made before any rows exist,
        /// shows a percentage in the count label; later calls show the row count and replace
        /// lastEvidence, so the output box streams results as the run progresses.
        /// </summary>
        private void PublishCollectionState(int value, string message, List<EvidenceRecord> records)
        {
            // Before the window handle exists there is nothing to post to, so the update is
            // skipped rather than queued.
            if (!IsHandleCreated) return;
            List<EvidenceRecord> snapshot = new List<EvidenceRecord>(records);
            PostToUi(delegate
            {
                progressBar.ProgressValue = value;
                progressBar.Invalidate();
                progressLabel.Text = message;
                countLabel.Text = snapshot.Count == 0 ? value + "% complete" : snapshot.Count + " evidence rows";
                if (snapshot.Count > 0)
                {
                    lastEvidence.Clear();
                    lastEvidence.AddRange(snapshot);
                    RenderEvidence();
                }
            });
        }

        /// <summary>
        /// Queues an action onto the UI thread and reports whether it was queued. If the action
        /// throws, the wrapper replaces the evidence with a single error row, fills the progress
        /// bar, and re-enables Collect and clears running, so the form is not left stuck in the
        /// running state.
        /// </summary>
        private bool PostToUi(MethodInvoker action)
        {
            MethodInvoker safeAction = delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    lastEvidence.Clear();
                    lastEvidence.Add(new EvidenceRecord("Collection", "UI Update Error", ex.GetType().Name, ex.Message, "Alert"));
                    progressBar.ProgressValue = 100;
                    progressBar.Invalidate();
                    progressLabel.Text = "Stopped. UI error captured.";
                    summaryLabel.Text = "Collection stopped safely. " + ex.Message;
                    countLabel.Text = "1 evidence row";
                    running = false;
                    collectButton.Enabled = true;
                    // Rendering is attempted once more but any further failure is swallowed, so
                    // the handler itself never throws on the UI thread.
                    try { RenderEvidence(); } catch { }
                }
            };

            try
            {
                // The form can be closing while the worker still runs; in that case the update is
                // dropped and false returned.
                if (!IsHandleCreated || IsDisposed || Disposing) return false;
                BeginInvoke(safeAction);
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs every collector, including event logs but without command lines, on the calling
        /// thread with no form. It returns 0 on success, 1 if anything throws, 2 if fewer than 12
        /// rows were produced, 3 if the report ID is not 16 characters, and 4 if the System,
        /// Network or Processes area is missing.
        /// </summary>
        internal static int RunSelfTest()
        {
            try
            {
                List<EvidenceRecord> records = new List<EvidenceRecord>();
                records.Add(new EvidenceRecord("Collection", "Self Test", "Started", "CybeDex Material non-UI collection self-test.", "Noted"));
                CollectSystem(records);
                CollectNetwork(records);
                CollectProcesses(records, false);
                CollectStartup(records);
                CollectServices(records);
                CollectEvents(records);
                string reportId = CreateReportId(records);
                records.Add(new EvidenceRecord("Collection", "Report ID", reportId, "Self-test report identifier.", "Noted"));
                // CollectSystem alone adds at least six rows and the self-test adds two of its
                // own, so a normal run clears 12 easily; a lower count means whole areas produced
                // nothing.
                if (records.Count < 12) return 2;
                // CreateReportId hex-encodes the first 8 hash bytes, two characters each, so a
                // correct ID is exactly 16 characters.
                if (String.IsNullOrWhiteSpace(reportId) || reportId.Length != 16) return 3;
                bool sawSystem = false;
                bool sawNetwork = false;
                bool sawProcesses = false;
                foreach (EvidenceRecord record in records)
                {
                    sawSystem = sawSystem || record.Area == "System";
                    sawNetwork = sawNetwork || record.Area == "Network";
                    sawProcesses = sawProcesses || record.Area == "Processes";
                }
                return (sawSystem && sawNetwork && sawProcesses) ? 0 : 4;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Adds six rows from Environment properties, then manufacturer, model and memory from the
        /// Win32_ComputerSystem WMI class. Only the WMI query is wrapped, so a WMI failure becomes
        /// a single Review row and the six environment rows stay.
        /// </summary>
        private static void CollectSystem(List<EvidenceRecord> records)
        {
            records.Add(new EvidenceRecord("System", "Machine", Environment.MachineName, "Windows computer name reported by the local environment.", "Noted"));
            records.Add(new EvidenceRecord("System", "User", Environment.UserDomainName + "\\" + Environment.UserName, "Interactive user context for this collection.", "Noted"));
            records.Add(new EvidenceRecord("System", "OS Version", Environment.OSVersion.ToString(), "Operating system version reported by .NET.", "Noted"));
            records.Add(new EvidenceRecord("System", "64-bit OS", Environment.Is64BitOperatingSystem ? "Yes" : "No", "Architecture context for process and path review.", "Noted"));
            // Environment.TickCount is a signed 32-bit millisecond counter; masking with
            // int.MaxValue clears the sign bit so FromMilliseconds never receives a negative
            // value.
            records.Add(new EvidenceRecord("System", "Uptime", FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue)), "Approximate host uptime.", "Noted"));
            records.Add(new EvidenceRecord("System", "System Directory", Environment.SystemDirectory, "Windows system directory.", "Noted"));

            try
            {
                foreach (ManagementObject obj in new ManagementObjectSearcher("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem").Get())
                {
                    records.Add(new EvidenceRecord("System", "Hardware", Safe(obj["Manufacturer"]) + " " + Safe(obj["Model"]), "Computer manufacturer and model from WMI.", "Noted"));
                    // A missing or non-numeric TotalPhysicalMemory parses to 0, which FormatBytes
                    // reports as "Unavailable".
                    records.Add(new EvidenceRecord("System", "Memory", FormatBytes(ParseLong(Safe(obj["TotalPhysicalMemory"]))), "Installed physical memory from WMI.", "Noted"));
                }
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("System", "WMI ComputerSystem", "Unavailable", ex.Message, "Review"));
            }
        }

        /// <summary>
        /// Two independent try blocks: a failure listing adapters does not stop the TCP summary,
        /// and each failure adds its own Review row.
        /// </summary>
        private static void CollectNetwork(List<EvidenceRecord> records)
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback adapters are skipped; every other adapter gets one row, marked
                    // Review when its operational status is anything other than Up.
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    string ipv4 = JoinAddresses(properties.UnicastAddresses);
                    string gateways = JoinGateways(properties.GatewayAddresses);
                    string dns = JoinDns(properties.DnsAddresses);
                    string observed = adapter.Name + " | " + adapter.OperationalStatus + " | " + ipv4;
                    string detail = "Type: " + adapter.NetworkInterfaceType + "; DNS: " + dns + "; Gateways: " + gateways + "; MAC: " + FormatMac(adapter.GetPhysicalAddress());
                    string severity = adapter.OperationalStatus == OperationalStatus.Up ? "Noted" : "Review";
                    records.Add(new EvidenceRecord("Network", "Adapter", observed, detail, severity));
                }
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Network", "Adapters", "Unavailable", ex.Message, "Review"));
            }

            try
            {
                IPGlobalProperties globalProperties = IPGlobalProperties.GetIPGlobalProperties();
                // An empty domain suffix is shown as "None observed" rather than a blank cell.
                records.Add(new EvidenceRecord("Network", "Host Domain", globalProperties.DomainName.Length == 0 ? "None observed" : globalProperties.DomainName, "Domain suffix reported by Windows IP global properties.", "Noted"));

                int established = 0;
                int listening = 0;
                List<string> sample = new List<string>();
                // Counts established and listening connections over the whole table but keeps only
                // the first 12 entries as a sample, so the detail text stays short on busy hosts.
                foreach (TcpConnectionInformation connection in globalProperties.GetActiveTcpConnections())
                {
                    if (connection.State == TcpState.Established) established++;
                    else if (connection.State == TcpState.Listen) listening++;
                    if (sample.Count < 12)
                    {
                        sample.Add(connection.LocalEndPoint + " -> " + connection.RemoteEndPoint + " " + connection.State);
                    }
                }
                // .NET on Windows leaves listeners out of the active connections; Mono lists them there.
                if (listening == 0) listening = globalProperties.GetActiveTcpListeners().Length;

                // More than 80 established connections raises the summary row to Review; 80 or
                // fewer stays Noted.
                records.Add(new EvidenceRecord("Network", "TCP Summary", established + " established, " + listening + " listening", "Sample: " + JoinOrNone(sample), established > 80 ? "Review" : "Noted"));
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Network", "TCP Connections", "Unavailable", ex.Message, "Review"));
            }
        }

        /// <summary>
        /// Lists all visible processes, flags a count above 220 as Review, and then records at most
        /// 90 processes sorted by name, so the same names are chosen across runs on the same host.
        /// </summary>
        private static void CollectProcesses(List<EvidenceRecord> records, bool deep)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Processes", "Inventory", "Unavailable", ex.Message, "Review"));
                return;
            }

            records.Add(new EvidenceRecord("Processes", "Process Count", processes.Length.ToString(), "Total processes visible to the current user context.", processes.Length > 220 ? "Review" : "Noted"));
            // The sort is case-insensitive ordinal, so "svchost" and "SvcHost" sort together; the
            // 90-row cap applies after sorting.
            Array.Sort(processes, delegate (Process a, Process b) { return String.Compare(a.ProcessName, b.ProcessName, StringComparison.OrdinalIgnoreCase); });
            int count = 0;
            foreach (Process process in processes)
            {
                if (count >= 90) break;
                string path = TryGetProcessPath(process);
                // In extended mode this runs one WMI query per recorded process, up to 90, which
                // is the slowest part of a deep collection.
                string command = deep ? TryGetCommandLine(process.Id) : string.Empty;
                string observed = process.ProcessName + " [" + process.Id + "]";
                string detail = "Path: " + (path.Length == 0 ? "Unavailable" : path);
                // Command lines are flattened to one line and cut to 180 characters plus "..." so
                // one long command does not swamp the report.
                if (command.Length > 0) detail += "; Command: " + Trim(command, 180);
                string severity = ProcessNeedsReview(process.ProcessName, path, command) ? "Review" : "Noted";
                records.Add(new EvidenceRecord("Processes", "Process", observed, detail, severity));
                count++;
            }
        }

        /// <summary>
        /// Checks the per-user and all-users Startup folders plus three Run keys; each helper
        /// catches its own errors, so one unreadable source does not hide the others.
        /// </summary>
        private static void CollectStartup(List<EvidenceRecord> records)
        {
            CollectStartupFolder(records, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "User Startup Folder");
            CollectStartupFolder(records, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common Startup Folder");
            CollectRunKey(records, Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKCU Run");
            CollectRunKey(records, Registry.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM Run");
            // The WOW6432Node key is listed separately because 32-bit Run entries on a 64-bit
            // system are stored there rather than under the plain HKLM path.
            CollectRunKey(records, Registry.LocalMachine, "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM WOW6432 Run");
        }

        /// <summary>
        /// Records one row per file in the folder, or a single "Folder unavailable" or "No entries"
        /// row, so every source is represented in the report even when empty.
        /// </summary>
        private static void CollectStartupFolder(List<EvidenceRecord> records, string path, string label)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    records.Add(new EvidenceRecord("Startup", label, "Folder unavailable", path, "Noted"));
                    return;
                }

                string[] files = Directory.GetFiles(path);
                if (files.Length == 0)
                {
                    records.Add(new EvidenceRecord("Startup", label, "No entries", path, "Noted"));
                    return;
                }

                foreach (string file in files)
                {
                    // Each file's full path is checked by StartupNeedsReview; a file under a
                    // Downloads or Temp folder, or one whose path mentions a script host, becomes
                    // Review.
                    records.Add(new EvidenceRecord("Startup", label, Path.GetFileName(file), file, StartupNeedsReview(file) ? "Review" : "Noted"));
                }
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Startup", label, "Unavailable", ex.Message, "Review"));
            }
        }

        /// <summary>
        /// Mirrors CollectStartupFolder for a registry key: a missing key, an empty key and each
        /// value each yield a row, and read errors become a Review row.
        /// </summary>
        private static void CollectRunKey(List<EvidenceRecord> records, RegistryKey root, string path, string label)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null)
                    {
                        records.Add(new EvidenceRecord("Startup", label, "Key not present", path, "Noted"));
                        return;
                    }

                    string[] names = key.GetValueNames();
                    if (names.Length == 0)
                    {
                        records.Add(new EvidenceRecord("Startup", label, "No entries", path, "Noted"));
                        return;
                    }

                    foreach (string name in names)
                    {
                        // Safe turns a null value into an empty string so the review check and the
                        // detail cell never receive null.
                        string value = Safe(key.GetValue(name));
                        records.Add(new EvidenceRecord("Startup", label, name, value, StartupNeedsReview(value) ? "Review" : "Noted"));
                    }
                }
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Startup", label, "Unavailable", ex.Message, "Review"));
            }
        }

        /// <summary>
        /// Walks Win32_Service and keeps only services that are flagged, running or set to
        /// auto-start, up to 100 kept rows; the counter advances only for kept rows, so skipped
        /// stopped services do not use up the cap.
        /// </summary>
        private static void CollectServices(List<EvidenceRecord> records)
        {
            try
            {
                int count = 0;
                foreach (ManagementObject service in new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode, PathName FROM Win32_Service").Get())
                {
                    if (count >= 100) break;
                    string name = Safe(service["Name"]);
                    string display = Safe(service["DisplayName"]);
                    string state = Safe(service["State"]);
                    string startMode = Safe(service["StartMode"]);
                    string path = Safe(service["PathName"]);
                    // The review check runs before the filter so that a flagged service is kept
                    // even if it is stopped and manual.
                    bool review = ServiceNeedsReview(path, startMode);
                    if (review || state == "Running" || startMode == "Auto")
                    {
                        records.Add(new EvidenceRecord("Services", "Service", name + " | " + state + " | " + startMode, display + "; Path: " + path, review ? "Review" : "Noted"));
                        count++;
                    }
                }
            }
            catch (Exception ex)
            {
                records.Add(new EvidenceRecord("Services", "Inventory", "Unavailable", ex.Message, "Review"));
            }
        }

        /// <summary>
        /// Reads up to 20 warning or error entries from each of the System and Application logs.
        /// </summary>
        private static void CollectEvents(List<EvidenceRecord> records)
        {
            CollectEventLog(records, "System", 20);
            CollectEventLog(records, "Application", 20);
        }

        /// <summary>
        /// Walks the log from its highest index downward, newest first in the usual case, skipping
        /// entries that are not errors or warnings until limit rows are kept. Errors become Alert
        /// and warnings Review. If the log holds few such entries, the loop reads the entire log
        /// before stopping.
        /// </summary>
        private static void CollectEventLog(List<EvidenceRecord> records, string logName, int limit)
        {
            try
            {
                using (EventLog log = new EventLog(logName))
                {
                    int count = 0;
                    for (int i = log.Entries.Count - 1; i >= 0 && count < limit; i--)
                    {
                        EventLogEntry entry = log.Entries[i];
                        if (entry.EntryType != EventLogEntryType.Error && entry.EntryType != EventLogEntryType.Warning) continue;
                        string observed = logName + " " + entry.EntryType + " " + entry.InstanceId;
                        string detail = entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss") + " | " + entry.Source + " | " + Trim(entry.Message, 220);
                        records.Add(new EvidenceRecord("Event Logs", "Recent Event", observed, detail, entry.EntryType == EventLogEntryType.Error ? "Alert" : "Review"));
                        count++;
                    }
                    // A log with no matching entries still gets one Noted row, so its absence from
                    // the report is not mistaken for a read failure.
                    if (count == 0)
                    {
                        records.Add(new EvidenceRecord("Event Logs", logName, "No recent warnings/errors selected", "No warning or error entries found in the reviewed window.", "Noted"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Reading some logs can require elevated rights; the error becomes a Review row
                // instead of ending the run.
                records.Add(new EvidenceRecord("Event Logs", logName, "Unavailable", ex.Message, "Review"));
            }
        }

        private void RenderEmptyState()
        {
            outputBox.SetOutput("Ready for local incident material collection. Nothing runs until Collect is clicked.");
        }

        /// <summary>
        /// Formats lastEvidence as fixed-width text. In the "All evidence" view a bracketed area
        /// heading is written each time the area changes between consecutive rows, so "Collection"
        /// appears twice: once for the case header at the start and again for the report ID at the
        /// end. Filtered views show only matching rows, without headings.
        /// </summary>
        private void RenderEvidence()
        {
            if (lastEvidence.Count == 0)
            {
                RenderEmptyState();
                return;
            }

            string selected = areaCombo.SelectedItem == null ? "All evidence" : areaCombo.SelectedItem.ToString();
            StringBuilder builder = new StringBuilder();
            string lastArea = string.Empty;
            foreach (EvidenceRecord record in lastEvidence)
            {
                if (selected != "All evidence" && record.Area != selected) continue;
                if (selected == "All evidence" && record.Area != lastArea)
                {
                    lastArea = record.Area;
                    if (builder.Length > 0) builder.AppendLine();
                    builder.AppendLine("[" + lastArea.ToUpperInvariant() + "]");
                }
                // Severity is padded to 7 and signal to 22, and the detail line is indented 9
                // spaces (7 plus the two-space gap), so details start under the signal column.
                builder.Append(record.Severity.PadRight(7));
                builder.Append("  ");
                builder.Append(record.Signal.PadRight(22));
                builder.Append("  ");
                builder.AppendLine(record.Observed);
                builder.Append("         ");
                builder.AppendLine(record.Detail);
            }

            // A filter that matches nothing shows an explicit message instead of a blank box.
            outputBox.SetOutput(builder.Length == 0 ? "No evidence rows match the selected view." : builder.ToString());
        }

        /// <summary>
        /// Maps Alert to red and Review to amber; any other severity string, Noted included, falls
        /// through to green.
        /// </summary>
        private static Color SeverityColor(string severity)
        {
            if (severity == "Alert") return Color.FromArgb(248, 113, 113);
            if (severity == "Review") return Color.FromArgb(234, 179, 8);
            return Color.FromArgb(74, 222, 128);
        }

        /// <summary>
        /// Counts exact, case-sensitive matches in lastEvidence, so it must run after lastEvidence
        /// holds the finished run's rows.
        /// </summary>
        private int CountSeverity(string severity)
        {
            int count = 0;
            foreach (EvidenceRecord record in lastEvidence)
            {
                if (record.Severity == severity) count++;
            }
            return count;
        }

        /// <summary>
        /// Compares only review and alert counts with the last stored run. Example: a previous run
        /// with review 5, alert 1 and a new run with review 3, alert 1 gives "Since previous run:
        /// review -2, alert +0." The first run of a session is labelled a baseline.
        /// </summary>
        private string BuildComparison(int noted, int review, int alert)
        {
            if (runHistory.Count == 0) return "Baseline run for this session.";
            CollectionRun previous = runHistory[runHistory.Count - 1];
            int reviewDelta = review - previous.Review;
            int alertDelta = alert - previous.Alert;
            return "Since previous run: review " + Signed(reviewDelta) + ", alert " + Signed(alertDelta) + ".";
        }

        /// <summary>
        /// Zero and positive values get a leading plus sign; negatives already carry their minus
        /// sign.
        /// </summary>
        private static string Signed(int value)
        {
            return value < 0 ? value.ToString() : "+" + value;
        }

        /// <summary>
        /// Produces the plain-text report that both exports start from: "Key: value" metadata lines
        /// up to and including the Safety line, a blank line, then two lines per evidence row. The
        /// header line ends in "[Severity]" and the detail line starts with two spaces. The PDF
        /// builder relies on that pairing and suffix, and the Markdown builder on the "Key: "
        /// prefix.
        /// </summary>
        private List<string> BuildReportLines()
        {
            List<string> lines = new List<string>();
            if (lastRun == null) return lines;
            lines.Add("CybeDex Material Report");
            lines.Add("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("Collected: " + lastRun.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("Case: " + lastRun.CaseName);
            lines.Add("Analyst: " + lastRun.Analyst);
            lines.Add("Location: " + lastRun.Location);
            lines.Add("Depth: " + (lastRun.DeepCollection ? "Extended" : "Standard"));
            lines.Add("Counts: Noted " + lastRun.Noted + " | Review " + lastRun.Review + " | Alert " + lastRun.Alert);
            lines.Add("Comparison: " + lastRun.Comparison);
            // Line breaks in notes are replaced with spaces so the notes stay on one line and
            // split correctly into a key and a value later.
            if (!String.IsNullOrWhiteSpace(lastRun.Notes)) lines.Add("Notes: " + lastRun.Notes.Replace("\r", " ").Replace("\n", " "));
            lines.Add("Safety: Read-only local triage. No remediation, deletion, quarantine, or configuration changes performed.");
            lines.Add("");
            foreach (EvidenceRecord record in lastEvidence)
            {
                lines.Add(record.Area + " | " + record.Signal + " | " + record.Observed + " [" + record.Severity + "]");
                lines.Add("  " + record.Detail);
            }
            return lines;
        }

        /// <summary>
        /// Builds two Markdown tables: a field/value table from the metadata lines, then a full
        /// evidence table built straight from lastEvidence, which also carries each record's
        /// severity in its own column.
        /// </summary>
        private string BuildMarkdownReport()
        {
            List<string> lines = BuildReportLines();
            if (lines.Count == 0) return string.Empty;
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("# CybeDex Material Report");
            builder.AppendLine();
            builder.AppendLine("| Field | Value |");
            builder.AppendLine("|---|---|");
            foreach (string line in lines)
            {
                // Only lines with ": " past the first character become table rows; the title line
                // has no such separator and is skipped. The split is at the first ": ", so a value
                // containing ": " stays whole in the value cell.
                if (line.IndexOf(": ", StringComparison.Ordinal) > 0)
                {
                    int split = line.IndexOf(": ", StringComparison.Ordinal);
                    builder.AppendLine("| " + EscapeMarkdown(line.Substring(0, split)) + " | " + EscapeMarkdown(line.Substring(split + 2)) + " |");
                }
                // Stopping after the Safety line keeps the evidence lines that follow out of the
                // field table; they appear in the evidence table instead.
                if (line.StartsWith("Safety: ", StringComparison.Ordinal)) break;
            }
            builder.AppendLine();
            builder.AppendLine("## Evidence");
            builder.AppendLine();
            builder.AppendLine("| Area | Signal | Observed | Severity | Detail |");
            builder.AppendLine("|---|---|---|---|---|");
            foreach (EvidenceRecord record in lastEvidence)
            {
                builder.AppendLine("| " + EscapeMarkdown(record.Area) + " | " + EscapeMarkdown(record.Signal) + " | " + EscapeMarkdown(record.Observed) + " | " + EscapeMarkdown(record.Severity) + " | " + EscapeMarkdown(record.Detail) + " |");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Clipboard.SetText needs the UI (STA) thread, which is where button clicks and key
        /// handlers already run.
        /// </summary>
        private void CopyReport()
        {
            string report = BuildMarkdownReport();
            if (report.Length == 0)
            {
                MessageBox.Show(this, "Run a collection before copying a report.", "CybeDex Material", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Clipboard.SetText(report);
            summaryLabel.Text = "Markdown report copied to clipboard.";
        }

        private void ExportMarkdown()
        {
            string report = BuildMarkdownReport();
            if (report.Length == 0)
            {
                MessageBox.Show(this, "Run a collection before exporting Markdown.", "CybeDex Material", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export CybeDex Material Markdown";
                dialog.Filter = "Markdown report (*.md)|*.md|All files (*.*)|*.*";
                // The suggested file name is stamped to the second, so repeated exports in one
                // session do not propose the same name.
                dialog.FileName = "cybedex-material-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".md";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The file is written in UTF-8, so non-ASCII names and paths from the host
                    // survive in the Markdown export.
                    File.WriteAllText(dialog.FileName, report, Encoding.UTF8);
                    summaryLabel.Text = "Markdown report exported.";
                }
            }
        }

        private void ExportPdf()
        {
            List<string> lines = BuildReportLines();
            if (lines.Count == 0)
            {
                MessageBox.Show(this, "Run a collection before exporting a PDF.", "CybeDex Material", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export CybeDex Material PDF";
                dialog.Filter = "PDF report (*.pdf)|*.pdf|All files (*.*)|*.*";
                dialog.FileName = "cybedex-material-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    WriteSimplePdf(dialog.FileName, lines);
                    summaryLabel.Text = "PDF report exported.";
                }
            }
        }

        /// <summary>
        /// Lists every run of this session oldest first, with timestamp, case name, the three
        /// severity counts and the comparison text; the dialog is disposed when it closes.
        /// </summary>
        private void ShowHistory()
        {
            using (Form dialog = DialogShell("Material Collection History", 760, 460))
            {
                TextBox text = new TextBox();
                text.Dock = DockStyle.Fill;
                text.Multiline = true;
                text.ReadOnly = true;
                text.ScrollBars = ScrollBars.Vertical;
                text.BackColor = Color.FromArgb(12, 12, 12);
                text.ForeColor = TextPrimary;
                text.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
                StringBuilder builder = new StringBuilder();
                if (runHistory.Count == 0)
                {
                    builder.AppendLine("No collection history in this session.");
                }
                else
                {
                    foreach (CollectionRun run in runHistory)
                    {
                        builder.AppendLine(run.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") + " | " + run.CaseName);
                        builder.AppendLine("  Noted: " + run.Noted + "  Review: " + run.Review + "  Alert: " + run.Alert);
                        builder.AppendLine("  " + run.Comparison);
                        builder.AppendLine();
                    }
                }
                text.Text = builder.ToString();
                dialog.Controls.Add(text);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// The help text is static; DialogContentLabel caps its width at 620 px so it wraps, and
        /// the scroll panel handles text taller than the dialog.
        /// </summary>
        private void ShowHelp()
        {
            using (Form dialog = DialogShell("About CybeDex Material", 700, 520))
            {
                Label text = DialogContentLabel("CybeDex Material gathers local incident-response material from a Windows endpoint for authorized triage.\r\n\r\nCollection areas:\r\n- System identity and operating-system context\r\n- Network adapters, DNS, gateways, and TCP summary\r\n- Process inventory with command lines in extended mode\r\n- Startup folders and registry Run keys\r\n- Service inventory and high-interest service paths\r\n- Recent System and Application warnings/errors in extended mode\r\n\r\nSafety model:\r\n- Nothing runs at launch\r\n- Collection starts only after clicking Collect\r\n- Material is read-only and does not remediate, quarantine, delete, or alter configuration\r\n- Some protected details may require elevated Windows permissions\r\n\r\nShortcuts: F5 collect, Ctrl+C copy Markdown report, F1 help.", 620);
                dialog.Controls.Add(ThemedScrollPanel(text));
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Returns a themed modal shell that the caller fills, shows and disposes through a using
        /// block.
        /// </summary>
        private static Form DialogShell(string title, int width, int height)
        {
            return new Form
            {
                Text = title,
                Size = new Size(width, height),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = PanelBlack,
                ForeColor = TextPrimary,
                Padding = new Padding(18),
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            };
        }

        /// <summary>
        /// AutoSize combined with a maximum width and zero maximum height makes the label wrap at
        /// maxWidth and grow downward as far as the text needs.
        /// </summary>
        private static Label DialogContentLabel(string value, int maxWidth)
        {
            return new Label
            {
                AutoSize = true,
                MaximumSize = new Size(maxWidth, 0),
                BackColor = PanelBlack,
                ForeColor = TextPrimary,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
                Text = value
            };
        }

        /// <summary>
        /// Wraps content in an auto-scrolling panel pinned at the origin, so an auto-sized label
        /// taller than the dialog can be scrolled.
        /// </summary>
        private static Panel ThemedScrollPanel(Control content)
        {
            RepaintPanel panel = new RepaintPanel();
            panel.Dock = DockStyle.Fill;
            panel.AutoScroll = true;
            panel.BackColor = PanelBlack;
            panel.Padding = new Padding(2);
            content.Location = new Point(0, 0);
            panel.Controls.Add(content);
            return panel;
        }

        /// <summary>
        /// Writes a PDF 1.4 file by hand. Object 1 is the catalog, object 2 the page tree, and page
        /// i (from 0) uses object 3 + 2i for the page and 4 + 2i for its content stream. With two
        /// pages the kids are "3 0 R 5 0 R", there are 6 objects, and the cross-reference table is
        /// declared as "0 7", counting the free entry 0.
        /// </summary>
        private static void WriteSimplePdf(string path, List<string> lines)
        {
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            List<string> pageStreams = BuildReportPdfStreams(lines);
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < pageStreams.Count; i++)
            {
                kids.Append((3 + (i * 2)).ToString()).Append(" 0 R ");
            }
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pageStreams.Count + " >>");
            for (int i = 0; i < pageStreams.Count; i++)
            {
                int pageObject = 3 + (i * 2);
                int contentObject = pageObject + 1;
                // Each page is US Letter in points (612 by 792) and defines two standard Type1
                // fonts: F1 Helvetica for body text and F2 Helvetica-Bold for headings.
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> /F2 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >> >> >> /Contents " + contentObject + " 0 R >>");
                string pageContent = pageStreams[i];
                // The Length is counted with the same ASCII encoding the writer uses, one byte per
                // character, so it matches the bytes written between stream and endstream.
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(pageContent) + " >>\nstream\n" + pageContent + "endstream");
            }

            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII))
            {
                List<long> offsets = new List<long>();
                writer.WriteLine("%PDF-1.4");
                // The writer buffers, so it is flushed before each stream.Position read; otherwise
                // the recorded offsets would lag behind the real byte positions the
                // cross-reference table must point to.
                writer.Flush();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(stream.Position);
                    writer.WriteLine((i + 1) + " 0 obj");
                    writer.WriteLine(objects[i]);
                    writer.WriteLine("endobj");
                    writer.Flush();
                }

                long xref = stream.Position;
                writer.WriteLine("xref");
                writer.WriteLine("0 " + (objects.Count + 1));
                // Each cross-reference entry must be exactly 20 bytes. The 10-digit offset,
                // 5-digit generation, type letter and trailing space, followed by WriteLine's
                // two-character line break on Windows, give that length.
                writer.WriteLine("0000000000 65535 f ");
                foreach (long offset in offsets)
                {
                    writer.WriteLine(offset.ToString("0000000000") + " 00000 n ");
                }
                writer.WriteLine("trailer");
                writer.WriteLine("<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>");
                writer.WriteLine("startxref");
                // startxref gives the byte offset of the "xref" keyword, captured before writing
                // it after the last object's flush.
                writer.WriteLine(xref);
                writer.WriteLine("%%EOF");
            }
        }

        /// <summary>
        /// Lays out the report lines across pages: each page gets a fresh header with the Noted,
        /// Review and Alert totals, evidence header and detail pairs become framed blocks, and
        /// other lines become ruled rows. A new page starts when the next block would come within
        /// 92 points of the bottom, or when y falls below 98 before a plain row, keeping content
        /// above the footer at 52.
        /// </summary>
        private static List<string> BuildReportPdfStreams(List<string> lines)
        {
            List<string> pages = new List<string>();
            StringBuilder content = new StringBuilder();
            int page = 1;
            // The totals are counted from the text lines by their "[Severity]" suffix, so they
            // match the evidence lines in the report.
            double y = PdfStartPage(content, page, CountLines(lines, "[Noted]"), CountLines(lines, "[Review]"), CountLines(lines, "[Alert]"));

            PdfSection(content, "Executive Summary", ref y);
            PdfBody(content, "CybeDex Material gathers read-only local endpoint evidence for incident-response triage, case notes, and exportable review.", ref y);
            PdfBody(content, "The report is observational. Material does not remediate, quarantine, delete, or change host configuration.", ref y);
            y -= 8;
            PdfSection(content, "Material Evidence", ref y);

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (line.Length == 0) { y -= 8; continue; }
                // Lines containing " [" are treated as evidence headers; a following line that
                // starts with two spaces is taken as its detail and consumed by advancing i.
                if (line.IndexOf(" [", StringComparison.Ordinal) >= 0)
                {
                    string detail = string.Empty;
                    if (i + 1 < lines.Count && lines[i + 1].StartsWith("  ", StringComparison.Ordinal))
                    {
                        detail = lines[i + 1].Trim();
                        i++;
                    }
                    // The whole block is measured before drawing so it is never split across two
                    // pages.
                    double blockHeight = PdfEvidenceBlockHeight(line, detail);
                    if (y - blockHeight < 92)
                    {
                        PdfFooter(content, page);
                        pages.Add(content.ToString());
                        content = new StringBuilder();
                        page++;
                        y = PdfStartPage(content, page, CountLines(lines, "[Noted]"), CountLines(lines, "[Review]"), CountLines(lines, "[Alert]"));
                        PdfSection(content, "Material Evidence Continued", ref y);
                    }
                    PdfEvidenceBlock(content, line, detail, ref y);
                    continue;
                }
                if (y < 98)
                {
                    PdfFooter(content, page);
                    pages.Add(content.ToString());
                    content = new StringBuilder();
                    page++;
                    y = PdfStartPage(content, page, CountLines(lines, "[Noted]"), CountLines(lines, "[Review]"), CountLines(lines, "[Alert]"));
                    PdfSection(content, "Material Evidence Continued", ref y);
                }
                PdfResultRow(content, line, ref y);
            }

            PdfFooter(content, page);
            pages.Add(content.ToString());
            return pages;
        }

        /// <summary>
        /// Draws the page banner, logo, title, timestamp, page number and four 124-point metric
        /// boxes, the last holding the sum of the other three. It returns 618, the y just below the
        /// metric row where body content starts.
        /// </summary>
        private static double PdfStartPage(StringBuilder content, int page, int noted, int review, int alert)
        {
            PdfRect(content, 36, 704, 540, 56, "0.980 0.980 0.980", "0.180 0.180 0.180");
            PdfRect(content, 36, 704, 5, 56, "0.863 0.149 0.149", null);
            content.Append(PdfLogoDrawing());
            PdfText(content, 92, 742, "/F2", 18, "CybeDex Material Report", "0.080 0.080 0.080");
            PdfText(content, 92, 724, "/F1", 9, "Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Portable incident material collection", "0.360 0.360 0.360");
            PdfText(content, 488, 724, "/F1", 8, "Page " + page, "0.360 0.360 0.360");
            PdfMetric(content, 36, 650, "NOTED", noted, "0.996 0.996 0.996", "0.133 0.773 0.369");
            PdfMetric(content, 172, 650, "REVIEW", review, "0.996 0.996 0.996", "0.820 0.600 0.080");
            PdfMetric(content, 308, 650, "ALERT", alert, "0.996 0.996 0.996", "0.863 0.149 0.149");
            PdfMetric(content, 444, 650, "TOTAL", noted + review + alert, "0.996 0.996 0.996", "0.080 0.080 0.080");
            return 618;
        }

        private static void PdfMetric(StringBuilder content, double x, double y, string label, int value, string fill, string accent)
        {
            PdfRect(content, x, y, 124, 38, fill, "0.188 0.188 0.188");
            PdfText(content, x + 10, y + 23, "/F1", 7, label, "0.360 0.360 0.360");
            PdfText(content, x + 84, y + 12, "/F2", 16, value.ToString(), accent);
        }

        /// <summary>
        /// Draws a full-width rule 6 points below y, a short red bar, and the title 6 points above
        /// y, then moves y down 34 points for the content that follows.
        /// </summary>
        private static void PdfSection(StringBuilder content, string title, ref double y)
        {
            PdfLine(content, 36, y - 6, 576, y - 6, "0.180 0.180 0.180");
            PdfRect(content, 36, y - 2, 36, 3, "0.863 0.149 0.149", null);
            PdfText(content, 36, y + 6, "/F2", 10, title, "0.080 0.080 0.080");
            y -= 34;
        }

        /// <summary>
        /// Wraps at 96 characters and advances 15 points per line at 9 pt, so a two-line paragraph
        /// moves y down 30.
        /// </summary>
        private static void PdfBody(StringBuilder content, string text, ref double y)
        {
            foreach (string wrapped in WrapPdfText(text, 96))
            {
                PdfText(content, 44, y, "/F1", 9, wrapped, "0.220 0.220 0.220");
                y -= 15;
            }
        }

        /// <summary>
        /// Draws a single-line header box with a severity-coloured left strip chosen from the
        /// text's "[Alert]" or "[Review]" suffix, green otherwise, and moves y down 26 points.
        /// </summary>
        private static void PdfResultHeader(StringBuilder content, string text, ref double y)
        {
            string accent = text.EndsWith("[Alert]", StringComparison.Ordinal) ? "0.863 0.149 0.149" : text.EndsWith("[Review]", StringComparison.Ordinal) ? "0.820 0.600 0.080" : "0.133 0.773 0.369";
            PdfRect(content, 36, y - 5, 540, 24, "0.990 0.990 0.990", "0.720 0.720 0.720");
            PdfRect(content, 36, y - 5, 4, 24, accent, null);
            PdfText(content, 48, y + 3, "/F2", 8, TrimForPdf(text), "0.080 0.080 0.080");
            y -= 26;
        }

        /// <summary>
        /// Must match what PdfEvidenceBlock draws: 18 points of padding, 12 per header line, 10
        /// plus 12 per detail line when a detail exists, and 12 more at the bottom. A one-line
        /// header with a two-line detail gives 18 + 12 + (10 + 24) + 12 = 76 points.
        /// </summary>
        private static double PdfEvidenceBlockHeight(string header, string detail)
        {
            int headerLines = WrapPdfText(header, 96).Count;
            int detailLines = String.IsNullOrWhiteSpace(detail) ? 0 : WrapPdfText(detail, 108).Count;
            return 18 + (headerLines * 12) + (detailLines == 0 ? 0 : 10 + (detailLines * 12)) + 12;
        }

        /// <summary>
        /// The frame is drawn downward from y using the precomputed height; the caller moves past
        /// it by the height plus an 8-point gap.
        /// </summary>
        private static void PdfEvidenceBlock(StringBuilder content, string header, string detail, ref double y)
        {
            List<string> headerLines = WrapPdfText(header, 96);
            List<string> detailLines = String.IsNullOrWhiteSpace(detail) ? new List<string>() : WrapPdfText(detail, 108);
            double height = PdfEvidenceBlockHeight(header, detail);
            string accent = header.EndsWith("[Alert]", StringComparison.Ordinal) ? "0.863 0.149 0.149" : header.EndsWith("[Review]", StringComparison.Ordinal) ? "0.820 0.600 0.080" : "0.133 0.773 0.369";

            PdfRect(content, 36, y - height + 2, 540, height, "0.990 0.990 0.990", "0.760 0.760 0.760");
            PdfRect(content, 36, y - height + 2, 4, height, accent, null);

            // Text starts 12 points below the block top; the extra 5 points before the detail
            // lines separate them from the bold header.
            double textY = y - 12;
            foreach (string line in headerLines)
            {
                PdfText(content, 48, textY, "/F2", 8, TrimForPdf(line), "0.080 0.080 0.080");
                textY -= 12;
            }
            if (detailLines.Count > 0)
            {
                textY -= 5;
                foreach (string line in detailLines)
                {
                    PdfText(content, 52, textY, "/F1", 7.2, line, "0.180 0.180 0.180");
                    textY -= 12;
                }
            }
            y -= height + 8;
        }

        /// <summary>
        /// Each wrapped line gets a light rule beneath it and takes 16 points, with 3 more points
        /// after the whole row.
        /// </summary>
        private static void PdfResultRow(StringBuilder content, string text, ref double y)
        {
            List<string> wrapped = WrapPdfText(text, 116);
            foreach (string line in wrapped)
            {
                PdfLine(content, 44, y - 5, 568, y - 5, "0.880 0.880 0.880");
                PdfText(content, 52, y + 1, "/F1", 7.5, line, "0.140 0.140 0.140");
                y -= 16;
            }
            y -= 3;
        }

        /// <summary>
        /// The footer sits at fixed positions near the page bottom, which is why the page-break
        /// thresholds keep content above y 92 to 98.
        /// </summary>
        private static void PdfFooter(StringBuilder content, int page)
        {
            PdfLine(content, 36, 52, 576, 52, "0.820 0.820 0.820");
            PdfText(content, 36, 36, "/F1", 7, "CybeDex Material | Authorized incident-response material collection", "0.420 0.420 0.420");
            PdfText(content, 536, 36, "/F1", 7, "Page " + page, "0.420 0.420 0.420");
        }

        /// <summary>
        /// q and Q save and restore the graphics state, so the fill (rg) and stroke (RG) colours
        /// set here do not carry into later drawing. A null fill or stroke skips that pass, giving
        /// a stroke-only or fill-only rectangle.
        /// </summary>
        private static void PdfRect(StringBuilder content, double x, double y, double width, double height, string fill, string stroke)
        {
            content.AppendLine("q");
            if (fill != null)
            {
                content.Append(fill).AppendLine(" rg");
                content.Append(PdfNumber(x)).Append(" ").Append(PdfNumber(y)).Append(" ").Append(PdfNumber(width)).Append(" ").Append(PdfNumber(height)).AppendLine(" re f");
            }
            if (stroke != null)
            {
                content.Append(stroke).AppendLine(" RG");
                content.Append(PdfNumber(x)).Append(" ").Append(PdfNumber(y)).Append(" ").Append(PdfNumber(width)).Append(" ").Append(PdfNumber(height)).AppendLine(" re S");
            }
            content.AppendLine("Q");
        }

        private static void PdfLine(StringBuilder content, double x1, double y1, double x2, double y2, string stroke)
        {
            content.AppendLine("q");
            content.Append(stroke).AppendLine(" RG");
            content.Append(PdfNumber(x1)).Append(" ").Append(PdfNumber(y1)).Append(" m ").Append(PdfNumber(x2)).Append(" ").Append(PdfNumber(y2)).AppendLine(" l S");
            content.AppendLine("Q");
        }

        /// <summary>
        /// Emits one text object: the fill colour, the font resource and size, the position via Td,
        /// and the escaped string shown with Tj.
        /// </summary>
        private static void PdfText(StringBuilder content, double x, double y, string font, double size, string text, string color)
        {
            content.AppendLine("BT");
            content.Append(color).AppendLine(" rg");
            content.Append(font).Append(" ").Append(PdfNumber(size)).AppendLine(" Tf");
            content.Append(PdfNumber(x)).Append(" ").Append(PdfNumber(y)).AppendLine(" Td");
            content.Append("(").Append(PdfEscape(text)).AppendLine(") Tj");
            content.AppendLine("ET");
        }

        /// <summary>
        /// A fixed vector logo in page coordinates, drawn inside the header banner's top-left area;
        /// its points do not scale with any parameter.
        /// </summary>
        private static string PdfLogoDrawing()
        {
            StringBuilder logo = new StringBuilder();
            logo.AppendLine("q");
            logo.AppendLine("0.071 0.071 0.071 rg");
            logo.AppendLine("50 724 30 30 re f");
            logo.AppendLine("0.498 0.114 0.114 rg");
            logo.AppendLine("52 724 4 30 re f");
            logo.AppendLine("0.498 0.114 0.114 rg");
            logo.AppendLine("55 729 m 64 746 l 72 729 l h f");
            logo.AppendLine("0.863 0.149 0.149 rg");
            logo.AppendLine("63 729 m 72 750 l 82 729 l h f");
            logo.AppendLine("0.973 0.443 0.443 rg");
            logo.AppendLine("69 740 m 72 750 l 76 740 l 72 742 l h f");
            logo.AppendLine("0.188 0.188 0.188 RG");
            logo.AppendLine("50 724 30 30 re S");
            logo.AppendLine("Q");
            return logo.ToString();
        }

        /// <summary>
        /// Counts lines ending with the given suffix using an ordinal comparison, such as
        /// "[Alert]"; only evidence header lines in the report end that way.
        /// </summary>
        private static int CountLines(List<string> lines, string status)
        {
            int count = 0;
            foreach (string line in lines)
            {
                if (line.EndsWith(status, StringComparison.Ordinal)) count++;
            }
            return count;
        }

        /// <summary>
        /// Greedy word wrap at maxChars after turning line breaks into spaces. With maxChars 5,
        /// "aaa bbb" gives "aaa" and "bbb", since 3 + 3 + 1 = 7 exceeds 5. A word longer than the
        /// limit is cut into chunks, so a 250-character word at 96 gives 96, 96 and 58. Empty input
        /// yields one empty line, so callers always get at least one line.
        /// </summary>
        private static List<string> WrapPdfText(string value, int maxChars)
        {
            List<string> lines = new List<string>();
            if (String.IsNullOrEmpty(value)) { lines.Add(string.Empty); return lines; }
            string[] words = value.Replace("\r", " ").Replace("\n", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder line = new StringBuilder();
            foreach (string word in words)
            {
                if (word.Length > maxChars)
                {
                    if (line.Length > 0) { lines.Add(line.ToString()); line.Length = 0; }
                    for (int i = 0; i < word.Length; i += maxChars)
                    {
                        int length = Math.Min(maxChars, word.Length - i);
                        lines.Add(word.Substring(i, length));
                    }
                    continue;
                }
                if (line.Length > 0 && line.Length + word.Length + 1 > maxChars)
                {
                    lines.Add(line.ToString());
                    line.Length = 0;
                }
                if (line.Length > 0) line.Append(" ");
                line.Append(word);
            }
            if (line.Length > 0) lines.Add(line.ToString());
            return lines;
        }

        private static string PdfEscape(string value)
        {
            // Backslashes are doubled first, so the backslashes added before parentheses are not
            // doubled again.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        private static string PdfNumber(double value)
        {
            // InvariantCulture keeps a dot as the decimal separator; a culture that uses a comma
            // would produce "7,2" and break the content-stream syntax.
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Caps a single PDF text line at 112 characters without an ellipsis.
        /// </summary>
        private static string TrimForPdf(string value)
        {
            value = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            if (value.Length <= 112) return value;
            return value.Substring(0, 112);
        }

        /// <summary>
        /// Whitespace-only input counts as empty and gets the fallback; anything else is trimmed.
        /// </summary>
        private static string Clean(string value, string fallback)
        {
            return !String.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        private static string Safe(object value)
        {
            return value != null ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// Any unparseable text yields 0, which FormatBytes shows as "Unavailable".
        /// </summary>
        private static long ParseLong(string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Flattens line breaks and caps the text at max characters, adding "..." only when it cut
        /// something.
        /// </summary>
        private static string Trim(string value, int max)
        {
            if (String.IsNullOrEmpty(value)) return string.Empty;
            value = value.Replace("\r", " ").Replace("\n", " ");
            return value.Length <= max ? value : value.Substring(0, max) + "...";
        }

        /// <summary>
        /// Whole days plus the remaining hours and minutes; 90,061,000 ms gives "1d 1h 1m", and
        /// seconds are dropped.
        /// </summary>
        private static string FormatUptime(TimeSpan uptime)
        {
            return ((int)uptime.TotalDays) + "d " + uptime.Hours + "h " + uptime.Minutes + "m";
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB; 17,179,869,184
        /// bytes gives "16 GB". Zero or negative input means the size was not available.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "Unavailable";
            double value = bytes;
            string[] units = new[] { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            while (value >= 1024.0 && unit < units.Length - 1)
            {
                value /= 1024.0;
                unit++;
            }
            return value.ToString("0.##") + " " + units[unit];
        }

        /// <summary>
        /// Keeps only IPv4 unicast addresses; IPv6 addresses on the adapter are left out of the
        /// row.
        /// </summary>
        private static string JoinAddresses(UnicastIPAddressInformationCollection values)
        {
            List<string> list = new List<string>();
            foreach (UnicastIPAddressInformation value in values)
            {
                if (value.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) list.Add(value.Address.ToString());
            }
            return JoinOrNone(list);
        }

        private static string JoinGateways(GatewayIPAddressInformationCollection values)
        {
            List<string> list = new List<string>();
            foreach (GatewayIPAddressInformation value in values)
            {
                list.Add(value.Address.ToString());
            }
            return JoinOrNone(list);
        }

        private static string JoinDns(IPAddressCollection values)
        {
            List<string> list = new List<string>();
            foreach (IPAddress value in values)
            {
                list.Add(value.ToString());
            }
            return JoinOrNone(list);
        }

        /// <summary>
        /// Drops blanks and duplicates while keeping first-seen order, and returns "None observed"
        /// when nothing remains, so report cells are never empty.
        /// </summary>
        private static string JoinOrNone(List<string> values)
        {
            List<string> clean = new List<string>();
            foreach (string value in values)
            {
                if (!String.IsNullOrWhiteSpace(value) && !clean.Contains(value)) clean.Add(value);
            }
            return clean.Count == 0 ? "None observed" : String.Join(", ", clean.ToArray());
        }

        /// <summary>
        /// Formats each address byte as two upper-case hex digits joined by colons; adapters
        /// without a hardware address give an empty string.
        /// </summary>
        private static string FormatMac(PhysicalAddress address)
        {
            if (address == null) return string.Empty;
            byte[] bytes = address.GetAddressBytes();
            if (bytes.Length == 0) return string.Empty;
            string[] parts = new string[bytes.Length];
            for (int i = 0; i < bytes.Length; i++) parts[i] = bytes[i].ToString("X2");
            return String.Join(":", parts);
        }

        private static string TryGetProcessPath(Process process)
        {
            try
            {
                // Reading MainModule can throw for protected processes or processes of a different
                // bitness; any failure yields an empty path, which the row shows as "Unavailable".
                return process.MainModule != null ? process.MainModule.FileName : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryGetCommandLine(int processId)
        {
            try
            {
                // The query embeds the numeric process ID, and the first returned row, if any,
                // supplies the command line; an empty string covers both no row and a query error.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processId))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        return Safe(process["CommandLine"]);
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Lower-cases the name, path and command line together and flags the row if any of the
        /// listed substrings appears, such as a path under a Temp folder, an encoded PowerShell
        /// command, or a script or DLL host.
        /// </summary>
        private static bool ProcessNeedsReview(string name, string path, string commandLine)
        {
            string text = (name + " " + path + " " + commandLine).ToLowerInvariant();
            return text.IndexOf("\\temp\\", StringComparison.Ordinal) >= 0 || text.IndexOf("\\appdata\\local\\temp\\", StringComparison.Ordinal) >= 0 || text.IndexOf("powershell -enc", StringComparison.Ordinal) >= 0 || text.IndexOf(" -encodedcommand", StringComparison.Ordinal) >= 0 || text.IndexOf("wscript", StringComparison.Ordinal) >= 0 || text.IndexOf("cscript", StringComparison.Ordinal) >= 0 || text.IndexOf("rundll32", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Looser than the process check: any mention of powershell, or a path under Temp or
        /// Downloads, flags a startup entry.
        /// </summary>
        private static bool StartupNeedsReview(string value)
        {
            string text = (value ?? string.Empty).ToLowerInvariant();
            return text.IndexOf("\\temp\\", StringComparison.Ordinal) >= 0 || text.IndexOf("\\downloads\\", StringComparison.Ordinal) >= 0 || text.IndexOf("powershell", StringComparison.Ordinal) >= 0 || text.IndexOf("wscript", StringComparison.Ordinal) >= 0 || text.IndexOf("cscript", StringComparison.Ordinal) >= 0 || text.IndexOf("rundll32", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Flags an unquoted path that contains a space and ends in ".exe", such as c:\program
        /// files\app\svc.exe, while the quoted form is not flagged. A path with trailing arguments
        /// does not end in ".exe" and so skips that test. Paths under Temp or Users, and auto-start
        /// services with no path, are also flagged.
        /// </summary>
        private static bool ServiceNeedsReview(string path, string startMode)
        {
            string text = (path ?? string.Empty).ToLowerInvariant();
            bool unquotedSpace = text.IndexOf(" ") >= 0 && text.EndsWith(".exe", StringComparison.Ordinal) && !text.StartsWith("\"", StringComparison.Ordinal);
            return unquotedSpace || text.IndexOf("\\temp\\", StringComparison.Ordinal) >= 0 || text.IndexOf("\\users\\", StringComparison.Ordinal) >= 0 || (startMode == "Auto" && text.Length == 0);
        }

        /// <summary>
        /// Hashes area, signal, observed and detail of every row, but not severity, with SHA-256
        /// over UTF-8 text, and returns the first 8 bytes as 16 lower-case hex characters. The
        /// Started timestamp row is part of the input in normal runs, so IDs usually differ between
        /// runs.
        /// </summary>
        private static string CreateReportId(List<EvidenceRecord> records)
        {
            StringBuilder material = new StringBuilder();
            foreach (EvidenceRecord record in records)
            {
                material.Append(record.Area).Append('|').Append(record.Signal).Append('|').Append(record.Observed).Append('|').Append(record.Detail).Append('\n');
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(material.ToString()));
                StringBuilder result = new StringBuilder();
                for (int i = 0; i < 8 && i < bytes.Length; i++)
                {
                    result.Append(bytes[i].ToString("x2"));
                }
                return result.ToString();
            }
        }

        private static string EscapeMarkdown(string value)
        {
            // Escaping pipes keeps cell boundaries intact, and flattening line breaks keeps each
            // table row on one Markdown line.
            return (value ?? string.Empty).Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
