/*
 * Values read together from one registry key; each property starts as an empty string so an unread
 * value is empty rather than null.
 */
namespace MeldaRel.Services.Models
{
    public class RegistryKeySet1
    {
        public string PatientID { get; set; } = "";
        public string DoctorID { get; set; } = "";
        public string DoctorName { get; set; } = "";
        public string CurrentPatient { get; set; } = "";
    }
}
