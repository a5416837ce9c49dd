/*
 * Holds two optional search fields, Email and SNILS; either may be null.
 */
namespace RENRILIO.ECPIntegration.Models
{
    public class SearchPatientArgs
    {
        public string? Email { get; set; }
        public string? SNILS { get; set; }

    }

}
