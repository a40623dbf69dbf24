/*
 * Maps a numeric role code, given as text, to the German role name stored in ProjectContact.ROLE.
 */
namespace Legacy_Bauantrag_Importer
{
   public class FachplanerHelper
    {
        /// <summary>
        /// Returns null for null or empty input, for text that int.TryParse rejects, and for any
        /// unmapped code; surrounding spaces and leading zeros are accepted, so " 07" yields
        /// "Statik".
        /// </summary>
        public static string FPID2FPNAME(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            var id_int = -1;
            if (int.TryParse(id, out id_int))
            {
                switch (id_int)
                {
                    case 1: return "Bauleiter";
                    case 2: return "Beleuchtung";
                    case 3: return "Bodengutachten";
                    case 4: return "Fachingenieur";
                    case 5: return "Heizung";
                    case 6: return "Klimatechnik";
                    case 7: return "Statik";
                    case 8: return "Sanitär";
                    case 9: return "HKS";
                    // Codes 111 to 444 are passed as literals by LinkContactsToProject for its
                    // four fixed project references.
                    case 111: return "Bauherr";
                    case 222: return "Entwurfsverfasser";
                    case 333: return "Grundstückseigentümer";
                    case 444: return "Baugenehmigungsbehörde";
                }
            }
            return null;
        }

    }
}
