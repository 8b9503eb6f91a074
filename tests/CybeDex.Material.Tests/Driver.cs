/*
 * Builds the test fixtures and the helpers that every test class uses to drive MainForm. The
 * static constructor runs once per test process, before any Driver member is used. It writes
 * tab-separated tables named after WMI classes and points WMI_REPOSITORY at them. It also points
 * the Mono event log at a local folder holding one warning and one error. Tests then open a form,
 * set its controls, click or key into it, and read its private fields and methods through
 * reflection. Dialog helpers answer modal windows from a timer, and CheckPdf verifies written PDF
 * files by parsing their structure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CybeDex.Material.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeDex.Material.Tests
{
    // Drives MainForm as a user would, and lays out the evidence sources that the tests read:
    // WMI tables for the stand-in, and a file-based Mono event log with one warning and one error.
    internal static class Driver
    {
        /// <summary>
        /// The process id makes Root unique to this test process, so two test runs at once get
        /// separate folders, tables and logs.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "cybedex-tests-" + Process.GetCurrentProcess().Id);
        internal static readonly string Repository = Path.Combine(Root, "wmi");

        /// <summary>
        /// Runs on first use of any Driver member, so every test sees these fixtures whichever test
        /// class starts first.
        /// </summary>
        static Driver()
        {
            // Also creates Root, since CreateDirectory makes every missing parent folder.
            Directory.CreateDirectory(Repository);
            // The first line of each table is the tab-separated column header, and each later line
            // is one instance. 17179869184 bytes is 16 × 1073741824, which WmiStandInTests expects
            // to read back as "16 GB".
            WriteTable("Win32_ComputerSystem", "Manufacturer\tModel\tTotalPhysicalMemory", "Contoso Ltd.\tWorkstation 7000\t17179869184");
            // WmiStandInTests expects these five services to give Dhcp and Spooler as Noted,
            // VendorUpdate and Agent as Review, and no row at all for Fax.
            WriteTable("Win32_Service", "Name\tDisplayName\tState\tStartMode\tPathName",
                "Dhcp\tDHCP Client\tRunning\tAuto\tC:\\Windows\\system32\\svchost.exe -k LocalService",
                "Spooler\tPrint Spooler\tStopped\tAuto\tC:\\Windows\\System32\\spoolsv.exe",
                "VendorUpdate\tVendor Update\tRunning\tManual\tC:\\Program Files\\Vendor\\update.exe",
                "Agent\tUser Agent\tStopped\tManual\tC:\\Users\\ann\\agent.exe",
                "Fax\tFax\tStopped\tManual\tC:\\Windows\\system32\\fxssvc.exe");
            // One Win32_Process row per process running now, with the command line "cmd-<id>
            // --flag", so J2 can match each Process row's command to its own id.
            List<string> processes = new List<string>();
            processes.Add("ProcessId\tCommandLine");
            foreach (Process process in Process.GetProcesses())
            {
                processes.Add(process.Id + "\tcmd-" + process.Id + " --flag");
            }
            WriteTable("Win32_Process", processes.ToArray());
            // This is a process-wide setting. WmiStandInTests swaps it for an empty folder and
            // then puts this value back.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Repository);

            // The "local:" prefix selects Mono's file-based event log stored under this folder,
            // and it is set before the first EventLog call.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "logs"));
            EventLog.CreateEventSource("CybeDexTests", "Application");
            // J2 looks for ids 11 and 12 as "Application Warning 11" and "Application Error 12".
            EventLog.WriteEntry("CybeDexTests", "Disk nearly full", EventLogEntryType.Warning, 11);
            EventLog.WriteEntry("CybeDexTests", "Service crashed", EventLogEntryType.Error, 12);
        }

        /// <summary>
        /// Overwrites className.tsv in Repository. lines[0] is the header, and each later line is
        /// one instance.
        /// </summary>
        internal static void WriteTable(string className, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Repository, className + ".tsv"), lines);
        }

        /// <summary>
        /// DoEvents lets messages queued by Show run before the caller reads the form.
        /// </summary>
        internal static MainForm OpenForm()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        internal static void Collect(MainForm form, bool extended)
        {
            // The checkbox picks Extended (true) or Standard (false) depth. The call returns only
            // after the form's private running flag clears.
            Get<CheckBox>(form, "deepCollectionCheckBox").Checked = extended;
            FindButton(form, "Collect").PerformClick();
            WaitForCollection(form);
        }

        /// <summary>
        /// Polls every 10 ms and pumps the message queue between checks, so work posted to the UI
        /// thread is not held up. After 120 seconds the assert fails the test.
        /// </summary>
        internal static void WaitForCollection(MainForm form)
        {
            DateTime limit = DateTime.Now.AddSeconds(120);
            while (Get<bool>(form, "running"))
            {
                Assert.True(DateTime.Now < limit, "The collection did not finish.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Calls the protected Control.OnKeyDown directly, so the form sees the keys whatever
        /// control has focus, and no real key message is needed.
        /// </summary>
        internal static void PressKey(MainForm form, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>
        /// Reads a private instance field declared on the target's own runtime type. A wrong name
        /// makes GetField return null, and GetValue then throws.
        /// </summary>
        internal static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// A Type as target selects a static call with a null instance; anything else is an
        /// instance call. The name must be unique among the type's methods, or GetMethod throws
        /// AmbiguousMatchException.
        /// </summary>
        internal static object Call(object target, string method, params object[] arguments)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo info = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return info.Invoke(target is Type ? null : target, arguments);
        }

        /// <summary>
        /// lastEvidence holds the rows of the form's latest collection. J1 shows it is empty before
        /// the first collection.
        /// </summary>
        internal static List<EvidenceRecord> Evidence(MainForm form)
        {
            return Get<List<EvidenceRecord>>(form, "lastEvidence");
        }

        /// <summary>
        /// Collector methods take the list to fill as their first parameter, so the caller's
        /// arguments shift right by one. For example, Collected("CollectProcesses", true) calls the
        /// static CollectProcesses(records, true).
        /// </summary>
        internal static List<EvidenceRecord> Collected(string collector, params object[] arguments)
        {
            List<EvidenceRecord> records = new List<EvidenceRecord>();
            object[] all = new object[arguments.Length + 1];
            all[0] = records;
            arguments.CopyTo(all, 1);
            Call(typeof(MainForm), collector, all);
            return records;
        }

        /// <summary>
        /// Returns the first record whose Signal matches exactly and whose Observed starts with
        /// observedStart, compared ordinally. An empty observedStart matches any Observed, and null
        /// means no match, which tests check with Assert.Null.
        /// </summary>
        internal static EvidenceRecord Row(List<EvidenceRecord> records, string signal, string observedStart)
        {
            foreach (EvidenceRecord record in records)
            {
                if (record.Signal == signal && record.Observed.StartsWith(observedStart, StringComparison.Ordinal)) return record;
            }
            return null;
        }

        /// <summary>
        /// Joins the output box's private line array with "\n", so tests can look for
        /// "\n[NETWORK]\n" regardless of platform line endings.
        /// </summary>
        internal static string Output(MainForm form)
        {
            return String.Join("\n", Get<string[]>(Get<ThemedOutputBox>(form, "outputBox"), "lines"));
        }

        /// <summary>
        /// Searches depth first in Controls order and returns the first button whose text is
        /// exactly this, or null.
        /// </summary>
        internal static Button FindButton(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button && child.Text == text) return (Button)child;
                Button found = FindButton(child, text);
                if (found != null) return found;
            }
            return null;
        }

        // Runs open(), which shows a modal dialog, and hands that dialog to answer() once it is up.
        internal static void AnswerDialog(Action open, Action<Form> answer)
        {
            // A Windows Forms timer ticks on the UI thread, so it fires inside the modal dialog's
            // own message loop while open() is still blocked. Each tick skips MainForm and hidden
            // forms, and answered keeps a later tick from answering a second time.
            bool answered = false;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 300;
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is MainForm || !form.Visible || answered) continue;
                        answered = true;
                        timer.Stop();
                        answer(form);
                        // Leaves the loop at once, because answer may close the dialog and so
                        // change OpenForms.
                        return;
                    }
                };
                timer.Start();
                open();
            }
            // If open() returns and no tick ever found a dialog, answered stays false and the test
            // fails here.
            Assert.True(answered, "No dialog was shown.");
        }

        // Reads a dialog's words (its title, its controls' text, a message box's message) and closes it.
        internal static string ReadDialog(Action open)
        {
            StringBuilder text = new StringBuilder();
            AnswerDialog(open, delegate (Form dialog)
            {
                // msgbox_text is a private field of message box forms. Other dialogs lack it, so
                // GetField returns null and only the title and control texts are read.
                FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                text.AppendLine(dialog.Text);
                if (message != null) text.AppendLine((string)message.GetValue(dialog));
                // The resulting text holds the title, then the message if there is one, then every
                // control's text.
                AppendText(dialog, text);
                dialog.Close();
            });
            return text.ToString();
        }

        /// <summary>
        /// Each child's text comes before its own children's texts, and empty texts add blank
        /// lines.
        /// </summary>
        private static void AppendText(Control parent, StringBuilder text)
        {
            foreach (Control child in parent.Controls)
            {
                text.AppendLine(child.Text);
                AppendText(child, text);
            }
        }

        // Answers a Save dialog with path, as a user types a file name and clicks Save.
        internal static void SaveAs(Button button, string path)
        {
            // The click must open a Save dialog. The answer writes the path into its name box and
            // then clicks the dialog's Save button.
            AnswerDialog(delegate { button.PerformClick(); }, delegate (Form dialog)
            {
                SetFileName(dialog, path);
                FindButton(dialog, "Save").PerformClick();
            });
        }

        /// <summary>
        /// Finds the first ComboBox whose text starts with "cybedex-material-", the file name the
        /// form offers, and replaces it with path. True ends the search; false means no such box
        /// exists below parent.
        /// </summary>
        private static bool SetFileName(Control parent, string path)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is ComboBox && child.Text.StartsWith("cybedex-material-", StringComparison.Ordinal))
                {
                    child.Text = path;
                    return true;
                }
                if (SetFileName(child, path)) return true;
            }
            return false;
        }

        // Checks that a PDF's cross-reference table and stream lengths hold, and returns its page count.
        internal static int CheckPdf(string path)
        {
            // ASCII decoding maps each byte to one character, so string positions equal the byte
            // offsets counted by the xref table and the Length values.
            string pdf = File.ReadAllText(path, Encoding.ASCII);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.EndsWith("%%EOF", pdf.TrimEnd());
            // The line after the last startxref holds the byte offset of the xref table.
            string[] tail = pdf.Substring(pdf.LastIndexOf("startxref", StringComparison.Ordinal)).Split('\n');
            int xref = int.Parse(tail[1].Trim());
            string[] table = pdf.Substring(xref).Split('\n');
            Assert.Equal("xref", table[0].Trim());
            // The line after "xref" reads "0 N" for one subsection starting at object 0. N counts
            // object 0 too, so objects 1 to N−1 are checked.
            int size = int.Parse(table[1].Trim().Split(' ')[1]);
            for (int i = 1; i < size; i++)
            {
                int offset = int.Parse(table[2 + i].Substring(0, 10));
                Assert.StartsWith(i + " 0 obj", pdf.Substring(offset));
            }
            int pages = 0;
            // Each "<< /Length n " dictionary is taken as one page stream. n runs up to the next
            // space, and the data starts 7 characters after the start of "stream\n".
            int at = pdf.IndexOf("<< /Length ", StringComparison.Ordinal);
            while (at >= 0)
            {
                int length = int.Parse(pdf.Substring(at + 11, pdf.IndexOf(' ', at + 11) - at - 11));
                int start = pdf.IndexOf("stream\n", at, StringComparison.Ordinal) + 7;
                // Length must be exact: the data has to be followed directly by "endstream", so a
                // wrong count or an extra line break fails here.
                Assert.StartsWith("endstream", pdf.Substring(start + length));
                // The k-th stream must show "Page k", so streams must appear in page order, and
                // every stream found this way counts as a page.
                Assert.Contains("Page " + (pages + 1) + ") Tj", pdf.Substring(start, length));
                pages++;
                at = pdf.IndexOf("<< /Length ", start, StringComparison.Ordinal);
            }
            // The page tree's /Count must equal the number of streams counted.
            Assert.Contains("/Count " + pages + " >>", pdf);
            return pages;
        }

        /// <summary>
        /// File.Delete does nothing when the file is missing. Deleting first means later checks see
        /// only what the test writes.
        /// </summary>
        internal static string TempFile(string name)
        {
            string path = Path.Combine(Root, name);
            File.Delete(path);
            return path;
        }
    }
}
