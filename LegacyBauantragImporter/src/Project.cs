/*
 * One row of the Projekt table as strings, plus the role-tagged contact links that LegacyDBParser
 * adds and that are serialized with the project.
 */
using System.Collections.Generic;

namespace Legacy_Bauantrag_Importer
{
    public class Project
    {
        public Project()
        {
            // The list is created empty so both link methods can call Add without a null check; a
            // project without links serializes with an empty list.
            this.Contacts = new List<ProjectContact>();
        }
        public string LEGACY_ID { get; set; }
        public string PROJEKT_NR { get; set; }
        public string NAME { get; set; }
        public string BAUVORHABEN { get; set; }
        public string INFOTEXT { get; set; }
        public string KREIS { get; set; }
        public string GEMEINDE { get; set; }
        public string VERWALTUNG { get; set; }
        public string GEMARKUNG { get; set; }
        public string FLUR_NR { get; set; }
        public string FLURSTUECK_NR { get; set; }
        public string STRASSE { get; set; }
        public string PLZ { get; set; }
        public string ORT { get; set; }
        public string GRUNDSTUECK_FLAECHE { get; set; }
        public string GRUND_FLAECHE { get; set; }
        public string GESCHOSS_FLAECHE { get; set; }
        public string BAUMASSE { get; set; }
        /// <summary>
        /// The four ID_ fields hold raw contact references from the row; LinkContactsToProject
        /// turns the valid ones into Contacts entries.
        /// </summary>
        public string ID_BH { get; set; }
        public string ID_GE { get; set; }
        public string ID_EV { get; set; }
        public string ID_BGB { get; set; }
        public List<ProjectContact> Contacts { get; set; }
    }
}
