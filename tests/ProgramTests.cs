using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CRMAssocManyToMany.Tests
{
    /// <summary>
    /// Runs the built CRMAssocManyToMany.exe under Mono, as its users do, and reads what it prints.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        static string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "CRMAssocManyToMany.exe") + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ArgumentsOutsideTheSevenOfTheUsageAreRefused()
        {
            string output = Run("export", "http://localhost:1", "OrgA", "contactleads_association", "lead", "contact");
            Assert.Contains("Usage  : CRMAssocManyToMany.exe <import|export>", output);
            Assert.DoesNotContain("ERROR", output);

            output = Run("copy", "http://localhost:1", "OrgA", "contactleads_association", "lead", "contact", "out.txt");
            Assert.Contains("ERROR", output);
            Assert.Contains("'import' or 'export' are the only valid values for the first parameter", output);
        }
    }
}
