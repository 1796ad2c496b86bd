/*
 * Holds the SelectPdf license key: anyone may set it, but only this assembly can read it.
 */
namespace ElektronischeRechnungCreatePDF
{
    public class LicenseManager
    {
        public static string licenseKeySelectPDF
        {
            internal get; set;
        }
    }
}
