/*
 * Tests the legacy importer in two ways: as a program run under mono through Cli, and through its
 * LegacyDBParser and FachplanerHelper types called directly. The program runs cover getdbpath,
 * which locates the database through a setup file, import, which prints projects and contacts as
 * JSON, and the exit codes of bad calls.
 */
using Legacy_Bauantrag_Importer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Bauantrag.Tests
{
    public class ImporterTests
    {
        private const string Exe = "LegacyBauantragImporter.exe";

        private static string NewTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void GetDbPathPrintsTheDatabaseOfTheSetupFile()
        {
            // The section header is taken from the line of Program.cs that checks it.
            var source = File.ReadAllLines(Path.Combine(Cli.Dir, "..", "..", "..", "..", "LegacyBauantragImporter", "src", "Program.cs"));
            // Takes the section header from the quoted literal in the importer's own source, on
            // the first line that contains the StartsWith("[ check, so this test follows whatever
            // header the program looks for.
            var header = Regex.Match(source.First(l => l.Contains("line.StartsWith(\"[")), "\"(\\[.*\\])\"").Groups[1].Value;
            var work = NewTempDir();
            // The database is expected under the folder named by PATH, in collections/PCB.MDB.
            var database = Path.Combine(work, "collections", "PCB.MDB");
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            File.Copy(Cli.Data("PCB.MDB"), database);
            // Under Mono on Linux this name is a plain file in the working directory.
            File.WriteAllText(Path.Combine(work, @"C:\Windows\shisetup.sys"), "[Other]\nPATH=/elsewhere\n" + header + "\nPATH=" + work + "\n");

            // Runs in the temporary folder so the relative setup-file name resolves there. An
            // earlier section also has a PATH line, so the program must read the one under the
            // matching header.
            var (exitCode, output) = Cli.Run(Exe, work, "getdbpath");

            Assert.Equal(0, exitCode);
            // The output must be exactly the path's UTF-8 bytes, with no line break after it.
            Assert.Equal(Encoding.UTF8.GetBytes(database), output);
        }

        [Fact]
        public void ImportPrintsProjectsWithTheirContactsAsJson()
        {
            var (exitCode, output) = Cli.Run(Exe, null, "import", Cli.Data("PCB.MDB"));

            Assert.Equal(0, exitCode);
            // Nothing, not even a byte-order mark, may come before the JSON object.
            Assert.Equal((byte)'{', output[0]);
            var result = JObject.Parse(Encoding.UTF8.GetString(output));
            var projects = result["Projects"].ToDictionary(p => (string)p["LEGACY_ID"]);
            // Contact 2 appears under two roles, so one contact can fill several roles. Both the
            // listed order and the role names are checked.
            Assert.Equal(new[] { "4 Statik", "2 Sanitär", "1 Bauherr", "3 Baugenehmigungsbehörde", "2 Entwurfsverfasser", "1 Grundstückseigentümer" },
                projects["10"]["Contacts"].Select(c => c["CONTACT_LEGACY_ID"] + " " + c["ROLE"]));
            Assert.Equal("Bauantrag eingereicht\nRückfragen zur Statik offen", (string)projects["10"]["INFOTEXT"]);
            Assert.Equal(new[] { "1 Bauleiter" }, projects["11"]["Contacts"].Select(c => c["CONTACT_LEGACY_ID"] + " " + c["ROLE"]));
            var contacts = result["Contacts"].ToDictionary(c => (string)c["LEGACY_ID"]);
            Assert.Equal("Weiß", (string)contacts["1"]["NACHNAME"]);
            Assert.Equal("Sagt \"bitte per Mail\"", (string)contacts["2"]["NOTIZ"]);
        }

        [Fact]
        public void ExitCodesTellWhatIsMissing()
        {
            // No command, an unknown command, and import without a path all give 5. A missing file
            // gives 3. A file that is not a database gives 4 and prints nothing. An empty folder
            // without a setup file gives 2 for getdbpath.
            Assert.Equal(5, Cli.Run(Exe, null).ExitCode);
            Assert.Equal(5, Cli.Run(Exe, null, "export").ExitCode);
            Assert.Equal(5, Cli.Run(Exe, null, "import").ExitCode);
            Assert.Equal(3, Cli.Run(Exe, null, "import", Cli.Data("missing.mdb")).ExitCode);
            var (exitCode, output) = Cli.Run(Exe, null, "import", Cli.Data("logo.png"));
            Assert.Equal(4, exitCode);
            Assert.Empty(output);
            Assert.Equal(2, Cli.Run(Exe, NewTempDir(), "getdbpath").ExitCode);
        }

        [Fact]
        public void RoleIdsThatAreNotPositiveNumbersOfKnownContactsLinkNothing()
        {
            // Covers each rejected id: a negative number, a non-numeric word, zero, and an id with
            // no matching contact. The only contact has id 7.
            var project = new Project { LEGACY_ID = "1", ID_BH = "-1", ID_BGB = "drei", ID_EV = "0", ID_GE = "8" };

            new LegacyDBParser().LinkContactsToProject(new List<Contact> { new Contact { LEGACY_ID = "7" } }, new List<Project> { project });

            // Assert.Empty throws on null, so Contacts must already be an empty collection when
            // nothing is linked.
            Assert.Empty(project.Contacts);
        }

        [Fact]
        public void UnlistedOrNonNumericRoleIdsHaveNoName()
        {
            Assert.Null(FachplanerHelper.FPID2FPNAME("10"));
            Assert.Null(FachplanerHelper.FPID2FPNAME("sieben"));
            Assert.Null(FachplanerHelper.FPID2FPNAME(null));
        }
    }
}
