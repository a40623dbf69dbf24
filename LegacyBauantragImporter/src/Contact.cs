/*
 * One row of the address table as read by LegacyDBParser.ParseContact; every value is a string,
 * and a database null arrives as an empty string.
 */
namespace Legacy_Bauantrag_Importer
{
    public class Contact
    {
        public string LEGACY_ID { get; set; }
        public string ANREDE { get; set; }
        public string VORNAME { get; set; }
        public string NACHNAME { get; set; }
        public string FIRMA { get; set; }
        public string ABTEILUNG { get; set; }
        public string STRASSE { get; set; }
        public string PLZ { get; set; }
        public string ORT { get; set; }
        public string TEL_NR { get; set; }
        public string MOBIL_NR { get; set; }
        public string FAX_NR { get; set; }
        public string EMAIL { get; set; }
        public string NOTIZ { get; set; }
        public string MEINE_ADRESSE { get; set; }
    }
}
