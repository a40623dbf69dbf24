/*
 * Links a contact's legacy id to a project under one role name.
 */
namespace Legacy_Bauantrag_Importer
{
    public class ProjectContact
    {
        public string CONTACT_LEGACY_ID { get; set; }
        public string ROLE { get; set; }
    }
}
