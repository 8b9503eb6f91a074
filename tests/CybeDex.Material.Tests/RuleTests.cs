/*
 * Pins down the decision rules behind MainForm's results by calling its private static methods
 * through reflection with sample paths, command lines and counts. The review rules return true
 * when an item should be flagged. Other tests fix how runs compare, how blank case fields default,
 * how Markdown and PDF text is escaped and paged, how the report id is derived, and how Run key
 * values become startup rows. Only RunKeyValuesBecomeStartupRows writes to the registry, and it
 * removes its values in finally.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CybeDex.Material.Native;
using Microsoft.Win32;
using Xunit;

namespace CybeDex.Material.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Calls a static rule by name and unboxes its bool result.
        /// </summary>
        private static bool Rule(string name, params object[] arguments)
        {
            return (bool)Driver.Call(typeof(MainForm), name, arguments);
        }

        [Fact]
        public void ProcessReviewRule()
        {
            // The arguments are name, path and command line. A System32 svchost with normal
            // arguments passes, while a Temp path, an encoded PowerShell or pwsh command, the
            // WScript name or a rundll32 path each flag the process.
            Assert.False(Rule("ProcessNeedsReview", "svchost", "C:\\Windows\\System32\\svchost.exe", "svchost.exe -k netsvcs"));
            Assert.True(Rule("ProcessNeedsReview", "a", "C:\\Users\\x\\AppData\\Local\\Temp\\a.exe", ""));
            // "PowerShell -Enc" in mixed case is still flagged, so this match ignores case.
            Assert.True(Rule("ProcessNeedsReview", "powershell", "", "PowerShell -Enc SQBFAFgA"));
            Assert.True(Rule("ProcessNeedsReview", "pwsh", "", "pwsh -EncodedCommand SQBFAFgA"));
            Assert.True(Rule("ProcessNeedsReview", "WScript", "", ""));
            Assert.True(Rule("ProcessNeedsReview", "x", "C:\\Windows\\System32\\rundll32.exe", ""));
            // Plain powershell with -NoProfile passes, so the name alone is not enough to flag it.
            Assert.False(Rule("ProcessNeedsReview", "powershell", "", "powershell -NoProfile"));
        }

        [Fact]
        public void StartupReviewRule()
        {
            // A quoted Program Files command passes, and null gives false rather than an
            // exception. Downloads, Windows\Temp, powershell and cscript commands are flagged.
            Assert.False(Rule("StartupNeedsReview", "\"C:\\Program Files\\Vendor\\tray.exe\" /background"));
            Assert.False(Rule("StartupNeedsReview", (string)null));
            Assert.True(Rule("StartupNeedsReview", "C:\\Users\\ann\\Downloads\\setup.exe"));
            Assert.True(Rule("StartupNeedsReview", "C:\\Windows\\Temp\\a.exe"));
            Assert.True(Rule("StartupNeedsReview", "powershell.exe -w hidden"));
            Assert.True(Rule("StartupNeedsReview", "cscript.exe run.vbs"));
        }

        [Fact]
        public void ServiceReviewRule()
        {
            // The arguments are path and start mode. Quoted Program Files paths and the System32
            // svchost pass, while an unquoted path with a space, a Temp path or a user folder path
            // is flagged.
            Assert.False(Rule("ServiceNeedsReview", "\"C:\\Program Files\\Vendor\\svc.exe\"", "Auto"));
            Assert.False(Rule("ServiceNeedsReview", "C:\\Windows\\system32\\svchost.exe -k netsvcs", "Auto"));
            Assert.True(Rule("ServiceNeedsReview", "C:\\Program Files\\Vendor\\svc.exe", "Manual"));
            Assert.True(Rule("ServiceNeedsReview", "C:\\Windows\\Temp\\svc.exe", "Manual"));
            Assert.True(Rule("ServiceNeedsReview", "C:\\Users\\ann\\svc.exe", "Manual"));
            // An empty path is flagged, but a null path is not.
            Assert.True(Rule("ServiceNeedsReview", "", "Auto"));
            Assert.False(Rule("ServiceNeedsReview", null, "Manual"));
        }

        [Fact]
        public void ComparisonIsBaselineFirstThenSignedChanges()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // With no earlier run, any counts give the baseline text.
                Assert.Equal("Baseline run for this session.", Driver.Call(form, "BuildComparison", 1, 2, 3));
                // The added run's review 5 and alert 2 become the reference. So (40, 3, 2) gives 3
                // − 5 = −2 and 2 − 2 = +0, and the noted count of 40 plays no part.
                Driver.Get<List<CollectionRun>>(form, "runHistory").Add(new CollectionRun(DateTime.Now, "c", "a", "l", "", false, 9, 5, 2, ""));
                Assert.Equal("Since previous run: review -2, alert +0.", Driver.Call(form, "BuildComparison", 40, 3, 2));
                // This is still measured against the same run: (0, 6, 6) gives 6 − 5 = +1 and 6 −
                // 2 = +4, which shows BuildComparison does not add to runHistory.
                Assert.Equal("Since previous run: review +1, alert +4.", Driver.Call(form, "BuildComparison", 0, 6, 6));
            }
        }

        [Fact]
        public void EmptyCaseFieldsFallBackToTheirDefaults()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // Empty and whitespace-only fields fall back to the same defaults that J1 shows.
                Driver.Get<TextBox>(form, "caseTextBox").Text = "";
                Driver.Get<TextBox>(form, "analystTextBox").Text = "   ";
                Driver.Get<TextBox>(form, "locationTextBox").Text = "";
                Driver.Collect(form, false);

                List<EvidenceRecord> evidence = Driver.Evidence(form);
                Assert.Equal("Incident Triage", Driver.Row(evidence, "Case", "").Observed);
                Assert.Equal(Environment.UserName, Driver.Row(evidence, "Analyst", "").Observed);
                Assert.Equal(Environment.MachineName, Driver.Row(evidence, "Location", "").Observed);
            }
        }

        [Fact]
        public void StandardDepthLeavesOutCommandLinesAndEventLogs()
        {
            using (MainForm form = Driver.OpenForm())
            {
                // Standard depth leaves "Command: " out of every Detail and produces no Event Logs
                // rows, so that view shows the no-match text.
                Driver.Collect(form, false);
                Assert.Equal("Standard", Driver.Row(Driver.Evidence(form), "Depth", "").Observed);
                foreach (EvidenceRecord record in Driver.Evidence(form))
                {
                    Assert.DoesNotContain("Command: ", record.Detail);
                }

                Driver.Get<ComboBox>(form, "areaCombo").SelectedItem = "Event Logs";
                Assert.Equal("No evidence rows match the selected view.", Driver.Output(form));
            }
        }

        [Fact]
        public void MarkdownEscapesPipesAndLineBreaks()
        {
            // The pipe gets a backslash, and the CR and LF each become a space, giving two spaces.
            // Null becomes "".
            Assert.Equal("a\\|b  c", Driver.Call(typeof(MainForm), "EscapeMarkdown", "a|b\r\nc"));
            Assert.Equal("", Driver.Call(typeof(MainForm), "EscapeMarkdown", (string)null));
        }

        [Fact]
        public void PdfStartsNewPagesForManyRows()
        {
            // 150 records of two lines each, plus two heading lines, give 302 lines, which must
            // fill at least five pages.
            List<string> lines = new List<string>();
            lines.Add("Case: Paging (check)");
            lines.Add("");
            for (int i = 0; i < 150; i++)
            {
                lines.Add("Processes | Process | worker-" + i + " [" + (i % 3 == 0 ? "Review" : "Noted") + "]");
                lines.Add("  Path: C:\\Tools\\worker-" + i + ".exe");
            }
            string path = Driver.TempFile("paging.pdf");
            Driver.Call(typeof(MainForm), "WriteSimplePdf", path, lines);

            int pages = Driver.CheckPdf(path);
            Assert.True(pages >= 5, pages + " pages");
            string pdf = System.IO.File.ReadAllText(path);
            // Parentheses inside a PDF string literal must be escaped with a backslash.
            Assert.Contains("(Case: Paging \\(check\\)) Tj", pdf);
            // Every page after the first carries a continuation heading. The loop below checks
            // that no record line is lost at a page break.
            Assert.Equal(pages - 1, System.Text.RegularExpressions.Regex.Matches(pdf, "\\(Material Evidence Continued\\) Tj").Count);
            for (int i = 0; i < 150; i++)
            {
                Assert.Contains("(Processes | Process | worker-" + i + " [", pdf);
            }
        }

        [Fact]
        public void ReportIdIsSixteenHexAndFollowsTheRows()
        {
            List<EvidenceRecord> rows = new List<EvidenceRecord>();
            rows.Add(new EvidenceRecord("System", "Machine", "host", "detail", "Noted"));
            // Two rows that differ only in Severity give the same id, while a changed Observed
            // changes it, so Severity is left out of the id.
            string id = (string)Driver.Call(typeof(MainForm), "CreateReportId", rows);
            Assert.Matches("^[0-9a-f]{16}$", id);

            List<EvidenceRecord> same = new List<EvidenceRecord>();
            same.Add(new EvidenceRecord("System", "Machine", "host", "detail", "Review"));
            Assert.Equal(id, Driver.Call(typeof(MainForm), "CreateReportId", same));
            same[0].Observed = "other";
            Assert.NotEqual(id, Driver.Call(typeof(MainForm), "CreateReportId", same));
        }

        [Fact]
        public void RunKeyValuesBecomeStartupRows()
        {
            // Writes two values under the current user's Run key: one in Downloads, expected as
            // Review, and one in Program Files, expected as Noted.
            string path = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("CybeDexTestDownload", "C:\\Users\\ann\\Downloads\\invoice.exe");
                key.SetValue("CybeDexTestTray", "C:\\Program Files\\Vendor\\tray.exe");
            }
            try
            {
                // CollectStartup takes only the list. Each HKCU Run row puts the value name in
                // Observed and the value data in Detail.
                List<EvidenceRecord> records = Driver.Collected("CollectStartup");
                EvidenceRecord download = Driver.Row(records, "HKCU Run", "CybeDexTestDownload");
                Assert.Equal("C:\\Users\\ann\\Downloads\\invoice.exe", download.Detail);
                Assert.Equal("Review", download.Severity);
                Assert.Equal("Noted", Driver.Row(records, "HKCU Run", "CybeDexTestTray").Severity);
            }
            finally
            {
                // The finally block removes both values even when an assert above fails.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
                {
                    key.DeleteValue("CybeDexTestDownload");
                    key.DeleteValue("CybeDexTestTray");
                }
            }
        }
    }
}
