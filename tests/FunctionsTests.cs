/*
 * Tests the converter against a copied sample workbook, each in a fresh temporary folder that is
 * also the working directory, so the settings file and the CSV written there can be read straight
 * back. The tests cover the command-line entry, the tracking column, the settings round trip and a
 * missing workbook.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Timecard_Converter.Tests
{
    // One class, so that xunit runs these tests one at a time: each sets the process's working
    // directory, where the settings file lives.
    public class FunctionsTests
    {
        private const string Header = "!PUNCH,EmployeeId,FullName,PunchType,Timestamp,TrackingLevel.Department,TrackingLevel.Job Title,PayRate";

        /// <summary>
        /// A new Guid per instance; xunit builds one instance per test, so no test sees another's
        /// files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FunctionsTests()
        {
            // Fixes the date format of the expected CSV lines, such as 3/1/2024 8:00:00 AM.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "timecard.xlsx"), Path.Combine(folder, "timecard.xlsx"));
        }

        /// <summary>
        /// Only the first file matching the output name is read; the folder is new, so it holds
        /// only this test's output.
        /// </summary>
        private string[] ReadCsv() => File.ReadAllLines(Directory.GetFiles(folder, "ToImport (*).csv", SearchOption.TopDirectoryOnly)[0]);

        [Fact]
        public void ProgramConvertsTheWorkbookAndSavesItsPath()
        {
            // Gives only department and job, which every expected row below carries.
            File.WriteAllLines("Timecard_Converter.cfg", new[] { "DepartmentName=Shipping", "JobName=Picker" });

            // Runs Main with a relative path; the checks after the CSV expect the saved path to be
            // the full one under the test folder.
            typeof(Functions).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "timecard.xlsx" } });

            // The last two rows expect a blank id, and a name typed into the id cell, to come
            // through with an empty quoted name; PayRate stays empty throughout.
            Assert.Equal(new[]
            {
                Header,
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 8:00:00 AM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 12:00:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 12:30:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 4:30:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 6:00:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 8:00:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/2/2024 10:00:00 PM,Shipping,Picker,",
                "PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/3/2024 6:00:00 AM,Shipping,Picker,",
                "PUNCH,2001,\"Bob Smith\",AUTO,3/1/2024 9:00:00 AM,Shipping,Picker,",
                "PUNCH,2001,\"Bob Smith\",AUTO,3/1/2024 5:00:00 PM,Shipping,Picker,",
                "PUNCH,,\"\",AUTO,3/4/2024 9:00:00 AM,Shipping,Picker,",
                "PUNCH,3003 Carl Jones,\"\",AUTO,3/4/2024 10:00:00 AM,Shipping,Picker,",
            }, ReadCsv());
            Functions.ReadConfigFile(out string filePath, out _, out _, out string departmentName, out _);
            Assert.Equal(Path.Combine(folder, "timecard.xlsx"), filePath);
            Assert.Equal("Shipping", departmentName);
        }

        [Fact]
        public void TrackingAddsTheLevelColumnAndEachEmployeesItem()
        {
            Functions.ProcessDocument(Path.Combine(folder, "timecard.xlsx"), true, 2, "Shipping", "Picker");

            string[] lines = ReadCsv();
            Assert.Equal("!PUNCH,EmployeeId,FullName,PunchType,Timestamp,TrackingLevel.Department,TrackingLevel.Job Title,TrackingLevel2,PayRate", lines[0]);
            Assert.Equal("PUNCH,1042,\"Ann Lee-Ross\",AUTO,3/1/2024 8:00:00 AM,Shipping,Picker,Warehouse,", lines[1]);
            // Index 10 is Bob's second punch: the header is index 0 and Ann's eight rows fill
            // indexes 1 to 8.
            Assert.Equal("PUNCH,2001,\"Bob Smith\",AUTO,3/1/2024 5:00:00 PM,Shipping,Picker,Office,", lines[10]);
        }

        [Fact]
        public void SettingsAreCreatedSavedAndReadBack()
        {
            // With no settings file yet, reading is expected to write one holding these defaults.
            Functions.ReadConfigFile(out string filePath, out bool includeTracking, out int trackingLevel, out string departmentName, out string jobName);
            Assert.Equal(new[] { "FilePath=", "IncludeTracking=False", "TrackingLevel=0", "DepartmentName=", "JobName=" }, File.ReadAllLines("Timecard_Converter.cfg"));

            // A level that is not a number and a job containing '=' are saved, and the checks
            // below expect them read back as 0 and as empty.
            Functions.SaveSettings("/data/week.xlsx", true, "two", "Shipping", "Picker=Lead");
            Functions.ReadConfigFile(out filePath, out includeTracking, out trackingLevel, out departmentName, out jobName);

            Assert.Equal("/data/week.xlsx", filePath);
            Assert.True(includeTracking);
            Assert.Equal(0, trackingLevel);
            Assert.Equal("Shipping", departmentName);
            Assert.Equal(String.Empty, jobName);
        }

        [Fact]
        public void MissingWorkbookLeavesTheHeaderPrintsTheErrorAndThrowsIt()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Throws<FileNotFoundException>(() => Functions.ProcessDocument(Path.Combine(folder, "missing.xlsx")));
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave later tests writing
                // into this buffer.
                Console.SetOut(console);
            }

            // The CSV is expected to hold just its header, so it is started before the workbook is
            // opened.
            Assert.Equal(new[] { Header }, ReadCsv());
            Assert.StartsWith("Error: ", output.ToString());
        }
    }
}
