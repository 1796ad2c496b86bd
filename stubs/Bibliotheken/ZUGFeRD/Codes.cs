// Stand-in for the ZUGFeRD-csharp library (not served here): the code lists ERechnung uses.
// The numbers follow the callers, who compare XML codes parsed into ints with these values.
namespace s2industries.ZUGFeRD
{
    public enum InvoiceType { Invoice = 380, CreditNote = 381, CorrectionInvoice = 384 }

    public enum PaymentMeansTypeCodes { Unknown = 0, SEPACreditTransfer = 58, SEPADirectDebit = 59 }

    public enum TaxRegistrationSchemeID { FC = 0, VA = 1 }

    public enum CountryCodes { DE = 56 }

    public enum CurrencyCodes { EUR = 47 }

    // UN/ECE Rec. 20 unit codes; the names are the codes written to the XML.
    public enum QuantityCodes { Unknown = 0, C62, H87, HUR, DAY, MON, ANN, LS }

    public enum TaxCategoryCodes { S, E }

    public enum TaxTypes { VAT }

    public enum ElectronicAddressSchemeIdentifiers { Email }

    public enum ZUGFeRDVersion { Version23 }

    public enum Profile { XRechnung }

    public enum ZUGFeRDFormats { CII }

    public class Tax { }
}
