/*
 * Drives the built CRMAssocManyToMany.exe as a child process with its seven arguments and checks
 * what it prints and the files it writes against the links read straight from organizations.xml.
 * Each test instance gets its own server process on a free loopback port and its own temporary
 * folder, and Dispose removes both. The server must have printed its first line before any job
 * runs, which the constructor waits for. The import tests depend on export, since they copy an
 * exported file into OrgB and export again to compare.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace CRMAssocManyToMany.Tests
{
    /// <summary>
    /// Runs the built CRMAssocManyToMany.exe under Mono, as its users do, against the stand-in CRM
    /// server of stubs/CrmServer, started afresh for each test on the shipped organizations.xml.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Relationship = "contactleads_association";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The folder is unique by its Guid name, so tests never see each other's output files;
        /// Dispose deletes it with its contents.
        /// </summary>
        readonly string url, folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly Process server;

        public ProgramTests()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so that the
            // server can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Start("CrmServer.exe", url + "/", Path.Combine(Bin, "organizations.xml"));
            // Blocks until the server has started its HttpListener, so no job can connect before
            // it listens.
            server.StandardOutput.ReadLine(); // "Listening on …"
        }

        public void Dispose()
        {
            // The server loops forever and never exits by itself, so it has to be killed.
            server.Kill();
            server.Dispose();
            Directory.Delete(folder, true);
        }

        static Process Start(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so paths with spaces stay whole; an
            // embedded \" such as the quoted export test passes reaches the program as a literal
            // quote character.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        static string Run(params string[] args)
        {
            using (Process process = Start("CRMAssocManyToMany.exe", args))
            {
                // The output is read to the end before waiting, so a full output pipe cannot leave
                // the child blocked while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Job(string operation, string organization, string entity1, string entity2, string file)
        {
            // The seven arguments in the program's order: operation, server URL, organization,
            // relationship, first entity, second entity, file.
            return Run(operation, url, organization, Relationship, entity1, entity2, Path.Combine(folder, file));
        }

        string[] Lines(string file)
        {
            return File.ReadAllLines(Path.Combine(folder, file));
        }

        /// <summary>
        /// The organization's links in the data file, as "leadid,contactid" lines.
        /// </summary>
        static string[] Links(string organization)
        {
            // Descendants takes the links of every relationship of the organization, in file
            // order, with the lead id first, as an export with lead as the first entity writes
            // them.
            return XElement.Load(Path.Combine(Bin, "organizations.xml")).Elements("organization")
                .Single(o => (string)o.Attribute("name") == organization).Descendants("link")
                .Select(l => l.Attribute("leadid").Value + "," + l.Attribute("contactid").Value).ToArray();
        }

        [Fact]
        public void ArgumentsOutsideTheSevenOfTheUsageAreRefused()
        {
            // Six arguments print the usage text without being treated as an error.
            string output = Run("export", url, "OrgA", Relationship, "lead", "contact");
            Assert.Contains("Usage  : CRMAssocManyToMany.exe <import|export>", output);
            Assert.DoesNotContain("ERROR", output);

            output = Run("copy", url, "OrgA", Relationship, "lead", "contact", "out.txt");
            Assert.Contains("ERROR", output);
            Assert.Contains("'import' or 'export' are the only valid values for the first parameter", output);
        }

        [Fact]
        public void ExportWritesALineForEachLink()
        {
            // The operation name is accepted in any case of letters.
            string output = Job("Export", "OrgA", "lead", "contact", "a.txt");

            Assert.Equal(Links("OrgA"), Lines("a.txt"));
            Assert.Contains(Links("OrgA").Length + " Associations Processed with 0 Errors", output);

            // Quote characters left in the arguments are removed before they are used.
            Job("export", "\\\"OrgA\\\"", "lead", "contact", "\\\"quoted.txt\\\"");
            Assert.Equal(Links("OrgA"), Lines("quoted.txt"));
        }

        [Fact]
        public void ExportFollowsTheEntityArgumentsAndRefusesWhatTheMetadataDoesNotJoin()
        {
            Job("export", "OrgA", "contact", "lead", "swapped.txt");
            // Swapping the entity arguments swaps the columns, so a line "L,C" is exported as
            // "C,L".
            Assert.Equal(Links("OrgA").Select(l => string.Join(",", l.Split(',').Reverse())), Lines("swapped.txt"));

            string output = Job("export", "OrgA", "lead", "lead", "same.txt");
            Assert.Contains(Relationship + " is not a validation N:N relationship between lead and lead", output);
            // The refusal comes before the output file is created.
            Assert.False(File.Exists(Path.Combine(folder, "same.txt")));

            output = Job("export", "OrgA", "lead", "account", "unknown.txt");
            Assert.Contains("Could not retrieve metadata for entity 'account'", output);
            // The server's fault text is passed through to the output.
            Assert.Contains("No entity 'account'", output);
        }

        [Fact]
        public void ImportCopiesTheExportedLinksIntoAnotherOrganization()
        {
            Job("export", "OrgA", "lead", "contact", "a.txt");

            // The operation name is accepted in any case of letters.
            Assert.Contains(Links("OrgA").Length + " Associations Processed with 0 Errors", Job("IMPORT", "OrgB", "lead", "contact", "a.txt"));

            Job("export", "OrgB", "lead", "contact", "b.txt");
            // Passes only if OrgB's export holds exactly the imported lines, in the same order.
            Assert.Equal(Lines("a.txt"), Lines("b.txt"));
        }

        [Fact]
        public void ImportCountsEachFaultAgainstItsLine()
        {
            string[] links = Links("OrgA");
            string unknownLead = Guid.NewGuid().ToString();
            // Four file lines: a link, a blank line, an unknown lead with a known contact, and
            // another link; the blank line is not counted, so they are numbered 1, 2 and 3.
            File.WriteAllLines(Path.Combine(folder, "in.txt"), new[] { links[0], "", unknownLead + "," + links[0].Split(',')[1], links[1] });

            string output = Job("import", "OrgB", "lead", "contact", "in.txt");
            Assert.Contains("Error Line 2, Error Message: No lead with id " + unknownLead, output);
            Assert.DoesNotContain("Error Line 1", output);
            Assert.DoesNotContain("Error Line 3", output);
            Assert.Contains("3 Associations Processed with 1 Errors", output);

            // On the second run both good lines are now linked already and the unknown lead still
            // fails, so all three count as errors.
            output = Job("import", "OrgB", "lead", "contact", "in.txt");
            Assert.Contains("Error Line 1, Error Message: lead " + links[0].Replace(",", " and contact ") + " are linked already", output);
            Assert.Contains("3 Associations Processed with 3 Errors", output);

            // "lead1" is not a Guid, which stops the whole run with an ERROR before any summary is
            // printed.
            File.WriteAllLines(Path.Combine(folder, "in.txt"), new[] { "lead1," + links[0].Split(',')[1] });
            output = Job("import", "OrgB", "lead", "contact", "in.txt");
            Assert.Contains("ERROR", output);
            Assert.DoesNotContain("Associations Processed", output);
        }
    }
}
