/*
 * Walks MainForm through each user job from start to finish: collect, view, copy, export, history,
 * help and self-test. Each test opens its own form inside using, but all of them share Driver's
 * fixtures, the clipboard and the temp folder. Checks read both what a user sees (labels, output
 * text, dialogs and written files) and private fields such as lastEvidence. J9 instead starts the
 * built executable under mono and checks only its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CybeDex.Material.Native;
using Xunit;

namespace CybeDex.Material.Tests
{
    // One test a job of ../shared/JOBS.md, through MainForm as the program joins it.
    public class JobTests
    {
        /// <summary>
        /// Checks the form's state before any click: the default case name, the analyst and
        /// location taken from the environment, Extended checked, no evidence, and the idle text in
        /// the output box.
        /// </summary>
        [Fact]
        public void J1_StartShowsCaseCollectionViewProgressAndIdleOutput()
        {
            using (MainForm form = Driver.OpenForm())
            {
                Assert.Equal("CybeDex Material", form.Text);
                Assert.Equal("Incident Triage", Driver.Get<TextBox>(form, "caseTextBox").Text);
                Assert.Equal(Environment.UserName, Driver.Get<TextBox>(form, "analystTextBox").Text);
                Assert.Equal(Environment.MachineName, Driver.Get<TextBox>(form, "locationTextBox").Text);
                Assert.Equal("", Driver.Get<TextBox>(form, "notesTextBox").Text);
                CheckBox extended = Driver.Get<CheckBox>(form, "deepCollectionCheckBox");
                Assert.Equal("Extended evidence", extended.Text);
                Assert.True(extended.Checked);
                Assert.Equal("No collection yet", Driver.Get<Label>(form, "countLabel").Text);
                Assert.Equal("All evidence", Driver.Get<ComboBox>(form, "areaCombo").SelectedItem);
                Assert.Equal("Ready. Collection steps will appear here.", Driver.Get<Label>(form, "progressLabel").Text);
                Assert.Equal("Ready for local incident material collection. Nothing runs until Collect is clicked.", Driver.Output(form));
                Assert.Empty(Driver.Evidence(form));
            }
        }

        [Fact]
        public void J2_CollectFillsEveryAreaThenAReportId()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // Padding around the case name must be trimmed, so "  Case 7 " comes back as "Case
                // 7".
                Driver.Get<TextBox>(form, "caseTextBox").Text = "  Case 7 ";
                Driver.Get<TextBox>(form, "analystTextBox").Text = "Ann";
                // Port 0 lets the system pick a free loopback port. Holding it open through the
                // run guarantees at least one listening socket, which the [1-9]\d* part of the TCP
                // Summary pattern requires.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Driver.Collect(form, true);
                listener.Stop();

                List<EvidenceRecord> evidence = Driver.Evidence(form);
                List<string> areas = new List<string>();
                int noted = 0;
                int review = 0;
                int alert = 0;
                // Records areas in first-seen order and tallies each severity, for the order and
                // summary checks below.
                foreach (EvidenceRecord record in evidence)
                {
                    if (!areas.Contains(record.Area)) areas.Add(record.Area);
                    if (record.Severity == "Noted") noted++;
                    if (record.Severity == "Review") review++;
                    if (record.Severity == "Alert") alert++;
                }
                // Uses order of first appearance, so rows must come grouped by area in this
                // sequence. Event Logs appears because this run is Extended.
                Assert.Equal(new[] { "Collection", "System", "Network", "Processes", "Startup", "Services", "Event Logs" }, areas.ToArray());
                Assert.Equal("Case 7", Driver.Row(evidence, "Case", "").Observed);
                Assert.Equal("Ann", Driver.Row(evidence, "Analyst", "").Observed);
                Assert.Equal("Extended", Driver.Row(evidence, "Depth", "").Observed);
                Assert.Matches("^\\d+ established, [1-9]\\d* listening$", Driver.Row(evidence, "TCP Summary", "").Observed);

                // The last row must be the report id, written as 16 lowercase hex digits.
                EvidenceRecord last = evidence[evidence.Count - 1];
                Assert.Equal("Report ID", last.Signal);
                Assert.Matches("^[0-9a-f]{16}$", last.Observed);
                Assert.Equal(100, Driver.Get<ThemedProgressBar>(form, "progressBar").ProgressValue);
                Assert.Equal(evidence.Count + " evidence rows", Driver.Get<Label>(form, "countLabel").Text);
                // The label must repeat the tallies counted above. The first run of a form has no
                // earlier run, so it ends with the baseline text.
                Assert.Equal("Collection complete. " + noted + " noted, " + review + " review, " + alert + " alert. Baseline run for this session.", Driver.Get<Label>(form, "summaryLabel").Text);

                int commands = 0;
                // For a Process row with a command, the id is the text after the last "[" in
                // Observed, without the "]". For example, Observed "x [412]" gives 412, and Detail
                // must then end with "; Command: cmd-412 --flag" from Driver's process table. Rows
                // without a command are skipped, but at least two rows must match.
                foreach (EvidenceRecord process in evidence)
                {
                    if (process.Signal != "Process" || process.Detail.IndexOf("; Command: ", StringComparison.Ordinal) < 0) continue;
                    string id = process.Observed.Substring(process.Observed.LastIndexOf('[') + 1).TrimEnd(']');
                    Assert.EndsWith("; Command: cmd-" + id + " --flag", process.Detail);
                    commands++;
                }
                Assert.True(commands > 1, commands + " command lines");
                // Driver's warning entry maps to Review and its error entry to Alert, and Detail
                // carries "source | message".
                Assert.Equal("Review", Driver.Row(evidence, "Recent Event", "Application Warning 11").Severity);
                Assert.Equal("Alert", Driver.Row(evidence, "Recent Event", "Application Error 12").Severity);
                Assert.Contains("CybeDexTests | Service crashed", Driver.Row(evidence, "Recent Event", "Application Error 12").Detail);
            }
        }

        [Fact]
        public void J3_ViewShowsOnlyTheSelectedArea()
        {
            using (MainForm form = Driver.OpenForm())
            {
                Driver.Collect(form, false);
                ComboBox view = Driver.Get<ComboBox>(form, "areaCombo");

                // Setting SelectedItem re-renders the output box for that one area.
                view.SelectedItem = "Network";
                string network = Driver.Output(form);
                Assert.Contains("TCP Summary", network);
                // (?m)^\[ would match an area header line such as "[NETWORK]". A single-area view
                // has no header line, no Processes rows, and no Report ID, which belongs to the
                // Collection area.
                Assert.DoesNotMatch("(?m)^\\[", network);
                Assert.DoesNotContain("Process Count", network);
                Assert.DoesNotContain("Report ID", network);

                view.SelectedItem = "All evidence";
                string all = Driver.Output(form);
                // The all-areas view starts with the Collection header and puts every later area
                // header on a line of its own.
                Assert.StartsWith("[COLLECTION]", all);
                Assert.Contains("\n[NETWORK]\n", all);
                Assert.Contains("\n[PROCESSES]\n", all);
            }
        }

        [Fact]
        public void J4_CopyPutsTheMarkdownReportOnTheClipboard()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // Seeding the clipboard proves that the refused copy leaves it untouched.
                Clipboard.SetText("untouched");
                // Before any collection, Ctrl+C shows a dialog instead of copying, and ReadDialog
                // reads and closes that dialog.
                string refusal = Driver.ReadDialog(delegate { Driver.PressKey(form, Keys.Control | Keys.C); });
                Assert.Contains("Run a collection before copying a report.", refusal);
                Assert.Equal("untouched", Clipboard.GetText());

                Driver.Collect(form, false);
                Driver.FindButton(form, "Copy").PerformClick();
                string report = Clipboard.GetText();
                Assert.StartsWith("# CybeDex Material Report", report);
                Assert.Contains("| Case | Incident Triage |", report);
                // Each evidence row becomes a four-column table row of area, signal, observed
                // value and severity. The report id row is Noted.
                Assert.Contains("| Collection | Report ID | " + Driver.Evidence(form)[Driver.Evidence(form).Count - 1].Observed + " | Noted |", report);
                Assert.Equal("Markdown report copied to clipboard.", Driver.Get<Label>(form, "summaryLabel").Text);
            }
        }

        [Fact]
        public void J5_MdWritesTheMarkdownReportToTheChosenFile()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // The pipe in the notes must come out escaped as "\|" so it does not split the
                // table cell.
                Driver.Get<TextBox>(form, "notesTextBox").Text = "Ticket 42 | host vm";
                Driver.Collect(form, false);
                string path = Driver.TempFile("report.md");
                Driver.SaveAs(Driver.FindButton(form, "MD"), path);

                string report = File.ReadAllText(path);
                Assert.StartsWith("# CybeDex Material Report", report);
                Assert.Contains("## Evidence", report);
                Assert.Contains("| Counts | Noted ", report);
                Assert.Contains("| Notes | Ticket 42 \\| host vm |", report);
                // After "## Evidence", the lines starting with "|" are the header, the separator,
                // and one line per evidence row, so 30 rows give 32.
                Assert.Equal(Driver.Evidence(form).Count + 2, Regex.Matches(report.Substring(report.IndexOf("## Evidence", StringComparison.Ordinal)), "^\\|", RegexOptions.Multiline).Count);
                Assert.Equal("Markdown report exported.", Driver.Get<Label>(form, "summaryLabel").Text);
            }
        }

        [Fact]
        public void J6_PdfWritesAValidReportToTheChosenFile()
        {
            using (MainForm form = Driver.OpenForm())
            {
                Driver.Collect(form, false);
                string path = Driver.TempFile("report.pdf");
                // SaveAs opens the dialog through the PDF button and saves the report to path.
                Driver.SaveAs(Driver.FindButton(form, "PDF"), path);

                Assert.True(Driver.CheckPdf(path) >= 1);
                string pdf = File.ReadAllText(path);
                Assert.Contains("(NOTED) Tj", pdf);
                Assert.Contains("(Executive Summary) Tj", pdf);
                // The fill colour 0.990 0.990 0.990 must be set exactly once per evidence row,
                // counted across all pages.
                Assert.Equal(Driver.Evidence(form).Count, Regex.Matches(pdf, "0.990 0.990 0.990 rg").Count);
                Assert.Equal("PDF report exported.", Driver.Get<Label>(form, "summaryLabel").Text);
            }
        }

        [Fact]
        public void J7_HistoryListsEachRunOfTheSession()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // With no run yet, the history dialog shows only the empty-history message.
                Button history = Driver.FindButton(form, "History");
                Assert.Contains("No collection history in this session.", Driver.ReadDialog(delegate { history.PerformClick(); }));

                Driver.Collect(form, false);
                // F5 starts a second collection without waiting, so the wait has to be explicit.
                Driver.PressKey(form, Keys.F5);
                Driver.WaitForCollection(form);

                string text = Driver.ReadDialog(delegate { history.PerformClick(); });
                Assert.Contains("Material Collection History", text);
                // There must be one header per run, in the form "yyyy-MM-dd HH:mm:ss | case". The
                // \r? accepts CRLF line ends in the dialog text.
                Assert.Equal(2, Regex.Matches(text, "^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d \\| Incident Triage\\r?$", RegexOptions.Multiline).Count);
                Assert.Equal(2, Regex.Matches(text, "  Noted: \\d+  Review: \\d+  Alert: \\d+").Count);
                // The first run reads as baseline, and the second shows signed review and alert
                // changes against it.
                Assert.Contains("  Baseline run for this session.", text);
                Assert.Matches("  Since previous run: review [+-]\\d+, alert [+-]\\d+\\.", text);
            }
        }

        [Fact]
        public void J8_HelpShowsTheAboutDialog()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // The key and the button must open the same About dialog, compared by its full
                // collected text.
                string byKey = Driver.ReadDialog(delegate { Driver.PressKey(form, Keys.F1); });
                string byButton = Driver.ReadDialog(delegate { Driver.FindButton(form, "Help").PerformClick(); });
                Assert.Equal(byKey, byButton);
                Assert.Contains("About CybeDex Material", byKey);
                Assert.Contains("Collection areas:", byKey);
                Assert.Contains("Safety model:", byKey);
                Assert.Contains("Shortcuts: F5 collect, Ctrl+C copy Markdown report, F1 help.", byKey);
            }
        }

        [Fact]
        public void J9_SelfTestExitsZero()
        {
            // The built program sits next to the test assembly, and the path is quoted in case it
            // contains spaces.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CybeDex.Material.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" --self-test");
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // WaitForExit counts milliseconds, so a process still running after two minutes
                // fails the test. Exit code 0 marks a passed self-test.
                Assert.True(process.WaitForExit(120000));
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
