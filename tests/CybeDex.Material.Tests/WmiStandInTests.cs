/*
 * Calls MainForm's WMI collectors directly, each on a fresh list, against the tables Driver
 * writes, and checks the rows they produce. The last test points WMI_REPOSITORY at an empty folder
 * to see the rows for missing classes. It restores the variable in finally because the other tests
 * read the same process-wide setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CybeDex.Material.Native;
using Xunit;

namespace CybeDex.Material.Tests
{
    // MainForm's WMI collectors, answered by the stand-in in stubs/ from the tables that Driver writes.
    public class WmiStandInTests
    {
        [Fact]
        public void ComputerSystemTableGivesHardwareAndMemoryRows()
        {
            List<EvidenceRecord> records = Driver.Collected("CollectSystem");
            // Hardware joins manufacturer and model with a space. Memory turns 17179869184 bytes
            // into 16 GB by dividing by 1073741824. No error row appears when the table exists.
            Assert.Equal("Contoso Ltd. Workstation 7000", Driver.Row(records, "Hardware", "").Observed);
            Assert.Equal("16 GB", Driver.Row(records, "Memory", "").Observed);
            Assert.Null(Driver.Row(records, "WMI ComputerSystem", ""));
        }

        [Fact]
        public void ServiceRowsAreKeptAndFlaggedByTheServiceRules()
        {
            List<EvidenceRecord> records = Driver.Collected("CollectServices");
            // Five table rows give four records because Fax gets none. Observed reads "name |
            // state | start mode" and Detail reads "display name; Path: path".
            Assert.Equal(4, records.Count);
            Assert.Equal("Noted", Driver.Row(records, "Service", "Dhcp | Running | Auto").Severity);
            Assert.Equal("DHCP Client; Path: C:\\Windows\\system32\\svchost.exe -k LocalService", Driver.Row(records, "Service", "Dhcp").Detail);
            Assert.Equal("Noted", Driver.Row(records, "Service", "Spooler | Stopped | Auto").Severity);
            Assert.Equal("Review", Driver.Row(records, "Service", "VendorUpdate | Running | Manual").Severity);
            Assert.Equal("Review", Driver.Row(records, "Service", "Agent | Stopped | Manual").Severity);
            Assert.Null(Driver.Row(records, "Service", "Fax"));
        }

        [Fact]
        public void MissingTablesGiveTheUnavailableRows()
        {
            // With no table files, every class lookup fails. The system and service collectors
            // each add an Unavailable row at Review with "Invalid class" in Detail, and Extended
            // process collection adds no command lines.
            string empty = Path.Combine(Driver.Root, "empty");
            Directory.CreateDirectory(empty);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", empty);
            try
            {
                EvidenceRecord system = Driver.Row(Driver.Collected("CollectSystem"), "WMI ComputerSystem", "Unavailable");
                Assert.Contains("Invalid class", system.Detail);
                Assert.Equal("Review", system.Severity);
                EvidenceRecord services = Driver.Row(Driver.Collected("CollectServices"), "Inventory", "Unavailable");
                Assert.Contains("Invalid class", services.Detail);
                foreach (EvidenceRecord process in Driver.Collected("CollectProcesses", true))
                {
                    Assert.DoesNotContain("Command: ", process.Detail);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", Driver.Repository);
            }
        }
    }
}
