/*
 * Practice, location and site values; each starts as an empty string when unread.
 */
namespace MeldaRel.Services.Models
{
    public class RegistryKeySet2
    {
        public string PracticeName { get; set; } = "";
        public string LocationID { get; set; } = "";
        public string SiteID { get; set; } = "";
    }
}
