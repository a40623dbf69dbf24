/*
 * Turns rows from the legacy Access tables into Project, Contact and ProjectContact objects and
 * links them by their legacy ids. ParseProject and ParseContact each map the reader's current row
 * by matching column names. LinkFPToProject handles one row of the planner-to-project table and
 * needs the project list already filled, because it attaches the link to a matching project at
 * once. LinkContactsToProject runs on the finished lists and adds the four fixed project
 * references only when they point at a parsed contact. Per-column read errors are logged and
 * skipped, so they do not stop the import.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;

namespace Legacy_Bauantrag_Importer
{
    public class LegacyDBParser
    {
        /// <summary>
        /// Shared logger; column failures are logged at Debug, except planner-link failures, which
        /// go to Error.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds a Project from the current row by testing each upper-cased column name for a key
        /// substring; columns matching no key are ignored, and properties without a matching column
        /// stay null. Matching uses Contains, not equality, and the first matching branch wins, so
        /// a column whose name holds two keys fills only the earlier property.
        /// </summary>
        public Project ParseProject(OleDbDataReader row)
        {
            var project = new Project();
            for (var i = 0; i < row.FieldCount; i++)
            {
                try
                {
                    var name = row.GetName(i).ToUpper();
                    if (name.Contains("PRJ_NR"))
                    {
                        // row[i].ToString() turns a database null into an empty string, so a
                        // present but empty column gives "" rather than null.
                        project.LEGACY_ID = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_NUMMER"))
                    {
                        project.PROJEKT_NR = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_KURZTITEL"))
                    {
                        project.NAME = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BAUVORHABEN"))
                    {
                        project.BAUVORHABEN = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_INFOTEXT"))
                    {
                        project.INFOTEXT = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_ID_ADRESSE_BH"))
                    {
                        project.ID_BH = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_ID_ADRESSE_EV"))
                    {
                        project.ID_EV = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_ID_ADRESSE_GE"))
                    {
                        project.ID_GE = row[i].ToString();
                    }
                    else if (name.Contains("CARGO8")) // kein Fehler!
                    {
                        // A column whose name contains CARGO8 fills ID_BGB, which
                        // LinkContactsToProject resolves under role code 444.
                        project.ID_BGB = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_KREIS"))
                    {
                        project.KREIS = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_GEMEINDE"))
                    {
                        project.GEMEINDE = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_VERWGEM"))
                    {
                        project.VERWALTUNG = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_GEMARKUNG"))
                    {
                        project.GEMARKUNG = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_FLURNR"))
                    {
                        project.FLUR_NR = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_FLURSTNR"))
                    {
                        project.FLURSTUECK_NR = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_STRASSE"))
                    {
                        project.STRASSE = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_PLZ"))
                    {
                        project.PLZ = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_ORT"))
                    {
                        project.ORT = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_GRUNDSTUECKFLAECHE"))
                    {
                        project.GRUNDSTUECK_FLAECHE = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_GRUNDFLAECHE"))
                    {
                        project.GRUND_FLAECHE = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_GESCHOSSFLAECHE"))
                    {
                        project.GESCHOSS_FLAECHE = row[i].ToString();
                    }
                    else if (name.Contains("PRJ_BGST_BAUMASSE"))
                    {
                        project.BAUMASSE = row[i].ToString();
                    }
                }
                catch (Exception ex)
                {
                    // A failing column leaves its property unset and the loop moves on to the next
                    // column, so one bad value does not drop the whole project.
                    logger.Debug("Fehler beim einlesen eines Projekts: {0}", ex.Message);
                }
            }
            // This method never returns null; a row with no known columns yields a Project holding
            // only an empty Contacts list.
            return project;
        }

        /// <summary>
        /// Uses the same column-matching scheme as ParseProject, applied to address rows; this
        /// method never sets MOBIL_NR.
        /// </summary>
        public Contact ParseContact(OleDbDataReader row)
        {
            var contact = new Contact();
            for (var i = 0; i < row.FieldCount; i++)
            {
                try
                {
                    var name = row.GetName(i).ToUpper();
                    if (name.Contains("ADR_NUMMER"))
                    {
                        // LEGACY_ID is the key that LinkContactsToProject compares, ignoring case,
                        // against each project's reference fields.
                        contact.LEGACY_ID = row[i].ToString();
                    }
                    else if (name.Contains("ADR_ANREDE"))
                    {
                        contact.ANREDE = row[i].ToString();
                    }
                    else if (name.Contains("ADR_VORNAME"))
                    {
                        contact.VORNAME = row[i].ToString();
                    }
                    else if (name.Contains("ADR_NACHNAME"))
                    {
                        contact.NACHNAME = row[i].ToString();
                    }
                    else if (name.Contains("ADR_FIRMA"))
                    {
                        contact.FIRMA = row[i].ToString();
                    }
                    else if (name.Contains("ADR_ABTEILUNG"))
                    {
                        contact.ABTEILUNG = row[i].ToString();
                    }
                    else if (name.Contains("ADR_STRASSE"))
                    {
                        contact.STRASSE = row[i].ToString();
                    }
                    else if (name.Contains("ADR_PLZ"))
                    {
                        contact.PLZ = row[i].ToString();
                    }
                    else if (name.Contains("ADR_ORT"))
                    {
                        contact.ORT = row[i].ToString();
                    }
                    else if (name.Contains("ADR_TELEFON"))
                    {
                        contact.TEL_NR = row[i].ToString();
                    }
                    else if (name.Contains("ADR_FAX"))
                    {
                        contact.FAX_NR = row[i].ToString();
                    }
                    else if (name.Contains("ADR_EMAIL"))
                    {
                        contact.EMAIL = row[i].ToString();
                    }
                    else if (name.Contains("ADR_NOTIZEN"))
                    {
                        contact.NOTIZ = row[i].ToString();
                    }
                    else if (name.Contains("ADR_EIGENE_ADRESSE"))
                    {
                        contact.MEINE_ADRESSE = row[i].ToString();
                    }
                }
                catch (Exception ex)
                {
                    // As in ParseProject, the contact is still returned, with the failed field
                    // left unset.
                    logger.Debug("Fehler beim einlesen eines Kontaktes: {0}", ex.Message);
                }
            }
            return contact;
        }

        /// <summary>
        /// For each project, checks ID_BH, ID_BGB, ID_EV and ID_GE in that order and appends a
        /// ProjectContact for each field that names an existing contact, using role codes 111, 444,
        /// 222 and 333. When called after LinkFPToProject, as Program does, these entries follow
        /// the planner entries. Nothing is de-duplicated, so one contact named in two fields
        /// appears twice with two roles.
        /// </summary>
        public void LinkContactsToProject(List<Contact> contacts, List<Project> projects)
        {
            foreach (var project in projects)
            {
                // Empty fields, which is what a database null becomes, are skipped without a log
                // entry.
                if (!string.IsNullOrEmpty(project.ID_BH))
                {
                    int id_bh = -1;
                    // The reference must parse as an integer above zero. "0", negative numbers and
                    // non-numeric text are skipped silently, and only a valid but unmatched id is
                    // logged. Example: ID_BH "42" with a contact whose LEGACY_ID is "42" adds {
                    // CONTACT_LEGACY_ID = "42", ROLE = "Bauherr" }.
                    if (int.TryParse(project.ID_BH, out id_bh) && id_bh > 0)
                    {
                        // Referenziert Bauherr auf existierenden Kontakt?
                        if (contacts.Any(c => c.LEGACY_ID.ToLower() == project.ID_BH.ToLower()))
                        {
                            // Stores the project's own reference string as the link id. The lookup
                            // scans the whole contact list once per field and expects every
                            // contact's LEGACY_ID to be non-null for ToLower.
                            project.Contacts.Add(new ProjectContact()
                            {
                                CONTACT_LEGACY_ID = project.ID_BH,
                                ROLE = FachplanerHelper.FPID2FPNAME("111")
                            });
                        }
                        else
                        {
                            logger.Debug("Kontakt Bauherr konnte nicht zu Projekt '{0}' hinzugefügt werden: {1}", project.LEGACY_ID, "Kontakt nicht gefunden");
                        }
                    }
                }
                // Applies the same pattern to ID_BGB, which is filled from the CARGO8 column, with
                // role code 444.
                if (!string.IsNullOrEmpty(project.ID_BGB))
                {
                    int id_bgb = -1;
                    if (int.TryParse(project.ID_BGB, out id_bgb) && id_bgb > 0)
                    {
                        // Referenziert Baugenehmigungsbehörde auf existierenden Kontakt?
                        if (contacts.Any(c => c.LEGACY_ID.ToLower() == project.ID_BGB.ToLower()))
                        {
                            project.Contacts.Add(new ProjectContact()
                            {
                                CONTACT_LEGACY_ID = project.ID_BGB,
                                ROLE = FachplanerHelper.FPID2FPNAME("444")
                            });
                        }
                        else
                        {
                            logger.Debug("Kontakt Baugenehmigungsbehörde konnte nicht zu Projekt '{0}' hinzugefügt werden: {1}", project.LEGACY_ID, "Kontakt nicht gefunden");
                        }
                    }
                }
                // Applies the same pattern to ID_EV with role code 222.
                if (!string.IsNullOrEmpty(project.ID_EV))
                {
                    int id_ev = -1;
                    if (int.TryParse(project.ID_EV, out id_ev) && id_ev > 0)
                    {
                        // Referenziert Entwurfsverfasser auf existierenden Kontakt?
                        if (contacts.Any(c => c.LEGACY_ID.ToLower() == project.ID_EV.ToLower()))
                        {
                            project.Contacts.Add(new ProjectContact()
                            {
                                CONTACT_LEGACY_ID = project.ID_EV,
                                ROLE = FachplanerHelper.FPID2FPNAME("222")
                            });
                        }
                        else
                        {
                            logger.Debug("Kontakt Entwurfsverfasser konnte nicht zu Projekt '{0}' hinzugefügt werden: {1}", project.LEGACY_ID, "Kontakt nicht gefunden");
                        }
                    }
                }
                // Applies the same pattern to ID_GE with role code 333.
                if (!string.IsNullOrEmpty(project.ID_GE))
                {
                    int id_ge = -1;
                    if (int.TryParse(project.ID_GE, out id_ge) && id_ge > 0)
                    {
                        // Referenziert Grundstückseigentümer auf existierenden Kontakt?
                        if (contacts.Any(c => c.LEGACY_ID.ToLower() == project.ID_GE.ToLower()))
                        {
                            project.Contacts.Add(new ProjectContact()
                            {
                                CONTACT_LEGACY_ID = project.ID_GE,
                                ROLE = FachplanerHelper.FPID2FPNAME("333")
                            });
                        }
                        else
                        {
                            logger.Debug("Kontakt Grundstückseigentümer konnte nicht zu Projekt '{0}' hinzugefügt werden: {1}", project.LEGACY_ID, "Kontakt nicht gefunden");
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Reads one planner-to-project row into a single ProjectContact and attaches it to the
        /// project whose LEGACY_ID matches the row's project id, ignoring case. Call it once per
        /// row, after all projects are parsed; a project not yet in the list is logged as not found
        /// and the row is lost.
        /// </summary>
        public void LinkFPToProject(OleDbDataReader c2pRow, List<Project> projects)
        {
            // With no projects nothing can match, so the row is dropped without a log entry.
            if (projects == null || projects.Count < 1)
            {
                return;
            }
            // A new object is created for each row, because each call adds at most one entry to
            // one project's Contacts list.
            var projectContact = new ProjectContact();
            string project_id = null;

            for (var i = 0; i < c2pRow.FieldCount; i++)
            {
                try
                {
                    var name = c2pRow.GetName(i).ToUpper();
                    if (name.Contains("FP2PRJ_PRJID"))
                    {
                        project_id = c2pRow[i].ToString();
                    }
                    else if (name.Contains("FP2PRJ_FPID"))
                    {
                        // The planner code goes through FPID2FPNAME, so a code outside the mapped
                        // set leaves ROLE null and fails the completeness check below; for
                        // example, "7" becomes "Statik" and "12" becomes null.
                        projectContact.ROLE = FachplanerHelper.FPID2FPNAME(c2pRow[i].ToString());
                    }
                    else if (name.Contains("FP2PRJ_ADR_NUMMER"))
                    {
                        projectContact.CONTACT_LEGACY_ID = c2pRow[i].ToString();
                    }
                }
                catch (Exception ex)
                {
                    // If the failing column was one of the three read here, its value stays unset,
                    // and the completeness check below rejects the row.
                    logger.Error("Fehler beim einlesen einer Fachplaner-Projekt-Zugehörigkeit: {0}", ex.Message);
                }
            }
            // All three values are required: the project id, a resolvable role and the contact id.
            // Unlike LinkContactsToProject, this method does not check the contact id against the
            // parsed contacts.
            if (!string.IsNullOrEmpty(project_id) && !string.IsNullOrEmpty(projectContact.ROLE) && !string.IsNullOrEmpty(projectContact.CONTACT_LEGACY_ID))
            {
                // The first project wins if several share a legacy id; every project's LEGACY_ID
                // must be non-null for ToLower.
                var project = projects.Where(p => p.LEGACY_ID.ToLower() == project_id.ToLower())?.FirstOrDefault();
                if (project == null)
                {
                    logger.Debug("Fachplaner konnte nicht zu Projekt '{0}' hinzugefügt werden: {1}", project_id, "Projekt nicht gefunden");
                }
                else
                {
                    project.Contacts.Add(projectContact);
                }
            }
            else
            {
                logger.Debug("Fachplaner mit Kontakt-Id '{0}' konnte nicht zu Projekt '{1}' hinzugefügt werden: {2}", projectContact.CONTACT_LEGACY_ID, project_id, "Informationen unvollständig");
            }
        }
    }
}
