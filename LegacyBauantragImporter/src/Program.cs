/*
 * Command-line entry point that either reports the legacy database path or imports that database
 * and writes the result to standard output as JSON. The first argument chooses the mode: getdbpath
 * reads the path from a settings file and prints it, and import takes the path as the second
 * argument. An import reads the Projekt, Adressen and Fachplaner2Projekt tables in that order
 * through LegacyDBParser, links the fixed project contacts, then serializes everything. Outcomes
 * are reported through Environment.Exit with an ExitCode value.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;

namespace Legacy_Bauantrag_Importer
{
    internal class Program
    {
        /// <summary>
        /// INI-style file that GetPathToDB scans for the [BAPlus] section; a missing or unreadable
        /// file counts as having no path.
        /// </summary>
        private static string PathSysFile = @"C:\Windows\shisetup.sys";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process exit codes read by the caller; NotInstalled is never returned by this code.
        /// </summary>
        enum ExitCode
        {
            Success = 0,
            NotInstalled = 1,
            NoDBPath = 2,
            DBNotFound = 3,
            CantOpenDB = 4,
            MissingParameters = 5
        }

        private static void Main(string[] args)
        {
            // UTF-8 so umlauts in names and roles survive when the caller reads stdout; without a
            // byte order mark, so the output starts with the path or the JSON itself.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            logger.Info("Altdaten Import gestartet");

            // Environment.Exit does not return, so the code below can rely on args[0] existing.
            if (args.Length == 0)
            {
                // Fehler: Parameter fehlen
                logger.Debug("Import kann nicht gestartet werden: Fehlende Parameter");
                Environment.Exit((int)ExitCode.MissingParameters);
            }

            var db_path = default(string);
            // The argument is lowercased so the mode names match in any case, for example "Import"
            // or "GETDBPATH".
            var arg = args[0].ToLower();
            if (arg == "getdbpath")
            {
                db_path = GetPathToDB();
                if (string.IsNullOrEmpty(db_path))
                {
                    logger.Debug("Import kann nicht gestartet werden: {0}", $"Datenbankpfad konnte aus {Program.PathSysFile} nicht gelesen werden");
                    Environment.Exit((int)ExitCode.NoDBPath);
                }
                else if (!File.Exists(db_path))
                {
                    logger.Debug("Import kann nicht gestartet werden: {0}", $"Datenbankpfad {db_path}existiert nicht");
                    Environment.Exit((int)ExitCode.DBNotFound);
                }
                else
                {
                    // Only the path is written, with no newline, so on success stdout holds
                    // exactly the path.
                    Console.Write(db_path);
                    Environment.Exit((int)ExitCode.Success);
                }
            }
            else if (arg == "import")
            {
                // The path is taken as given; the checks below reject an empty or non-existent
                // path.
                if (args.Length > 1)
                {
                    db_path = args[1];
                }
                else
                {
                    // Fehler: Parameter fehlen
                    logger.Debug("Import kann nicht gestartet werden: Fehlender Pfad zu Datenbank");
                    Environment.Exit((int)ExitCode.MissingParameters);
                }
            }
            else
            {
                // Fehler: falscher parameter
                logger.Debug("Import kann nicht gestartet werden: Unbekannter Parameter");
                Environment.Exit((int)ExitCode.MissingParameters);
            }

            // This is reached only in import mode, because every getdbpath branch exits above.
            if (string.IsNullOrEmpty(db_path))
            {
                logger.Debug("Import kann nicht gestartet werden: {0}", $"Datenbankpfad konnte aus {Program.PathSysFile} nicht gelesen werden");
                // Statusnummer zurückgeben
                Environment.Exit((int)ExitCode.NoDBPath);
            }
            if (!File.Exists(db_path))
            {
                logger.Debug("Import kann nicht gestartet werden: {0}", $"Datenbankpfad {db_path}existiert nicht");
                // Statusnummer zurückgeben
                Environment.Exit((int)ExitCode.DBNotFound);
            }
            // Import
            var projects = new List<Project>();
            var contacts = new List<Contact>();
            var legacy_parser = new LegacyDBParser();
            // Any error while reading ends the program with CantOpenDB, before any data is written.
            using (var conn = new OleDbConnection())
            {
                try
                {
                    conn.ConnectionString = GetConnectionString(db_path);
                    conn.Open();

                    // Projekte lesen
                    var cmd = new OleDbCommand("select * from Projekt", conn);
                    // Projects are read first because LinkFPToProject can attach a planner only to
                    // a project already in the list.
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var parsed_row = legacy_parser.ParseProject(reader);
                                if (parsed_row != null)
                                {
                                    projects.Add(parsed_row);
                                }
                            }
                        }
                    }
                    // Kontakte lesen
                    cmd = new OleDbCommand("select * from Adressen", conn);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var parsed_row = legacy_parser.ParseContact(reader);
                                if (parsed_row != null)
                                {
                                    contacts.Add(parsed_row);
                                }
                            }
                        }
                    }
                    // Fachplaner, welche zu Projekten eingetragen sind, lesen
                    cmd = new OleDbCommand("select * from Fachplaner2Projekt", conn);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // Each row is linked at once and not kept; rows for unknown
                                // projects are only logged.
                                legacy_parser.LinkFPToProject(reader, projects);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug("Fehler beim Import: {0}", ex.Message);
                    Environment.Exit((int)ExitCode.CantOpenDB);
                }
            }
            // Runs after the connection is closed because it works only on the in-memory lists,
            // and it needs both lists complete.
            legacy_parser.LinkContactsToProject(contacts, projects);

            // Newtonsoft.Json default settings keep property names as written, so the keys include
            // Projects, Contacts, LEGACY_ID and CONTACT_LEGACY_ID.
            var result = new
            {
                Projects = projects,
                Contacts = contacts
            };

            logger.Info("Import abgeschlossen");
            Console.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
            Environment.Exit((int)ExitCode.Success);
        }

        private static string GetConnectionString(string db_path)
        {
            // The builder quotes the path when needed, so semicolons or spaces stay inside one
            // value. The Jet 4.0 provider reads .mdb files and is available only to 32-bit
            // processes.
            var builder = new OleDbConnectionStringBuilder
            {
                Provider = "Microsoft.Jet.Oledb.4.0",
                DataSource = db_path
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns true when the settings file has a [BAPlus] header, whether or not that section
        /// has a PATH line.
        /// </summary>
        private static bool IsProgrammInstalled()
        {
            return !string.IsNullOrWhiteSpace(GetPathToDB(only_check_is_installed: true));
        }

        /// <summary>
        /// Returns the PATH value after the [BAPlus] header joined with collections\PCB.MDB. Any
        /// read error, such as a missing file, is swallowed and gives null, and so does a file
        /// without a usable PATH line.
        /// </summary>
        private static string GetPathToDB(bool only_check_is_installed = false)
        {
            try
            {
                var all_lines = System.IO.File.ReadAllLines(Program.PathSysFile);
                var is_segment = false;
                foreach (var line in all_lines)
                {
                    if (line.StartsWith("[BAPlus]"))
                    {
                        // The flag is never cleared, so a PATH= line in any later section also
                        // counts.
                        is_segment = true;
                        if (only_check_is_installed)
                        {
                            return "FOUND";
                        }
                    }
                    else if (is_segment && line.StartsWith("PATH="))
                    {
                        var split = line.Split('=');
                        // A value that itself contains '=' splits into more than two parts; such a
                        // line is skipped and the scan goes on.
                        if (split.Length == 2)
                        {
                            // Example: PATH=D:\Daten gives D:\Daten\collections\PCB.MDB, while an
                            // empty value gives the relative path collections\PCB.MDB.
                            return Path.Combine(split[1], "collections", "PCB.MDB");
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
