// Stand-in for the ZUGFeRD-csharp library (not served here): collects an invoice through the
// members ERechnung calls and writes it as UN/CEFACT Cross Industry Invoice XML (ZUGFeRD 2.3, XRechnung).
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD
{
    public class InvoiceDescriptor
    {
        internal static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        internal static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        internal static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private const string XRechnungGuideline = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

        private sealed class Party
        {
            public string Name, Postcode, City, Street, ContactName, ContactDepartment, ContactEmail, ContactPhone, ElectronicAddress;
            public CountryCodes Country;
            public readonly List<(string No, TaxRegistrationSchemeID Scheme)> TaxRegistrations = new();
        }

        private sealed record Account(string Iban, string Bic, string BankName, string Name);
        private sealed record TradeTax(decimal? Basis, decimal Percent, decimal? Calculated, TaxTypes Type, TaxCategoryCodes Category, string ExemptionReason);
        private sealed record AllowanceCharge(bool IsCharge, decimal Basis, decimal Actual, decimal? Percent, string Reason, TradeTax Tax);

        private readonly Party seller = new(), buyer = new();
        private readonly List<string> notes = new();
        private readonly List<(string Description, DateTime? Due)> paymentTerms = new();
        private readonly List<Account> creditorAccounts = new(), debitorAccounts = new();
        private readonly List<TradeLineItem> lineItems = new();
        private readonly List<TradeTax> taxes = new();
        private readonly List<AllowanceCharge> allowanceCharges = new();
        private PaymentMeansTypeCodes paymentMeansCode;
        private string paymentInformation, creditorReference, mandateReference;
        private decimal?[] totals = new decimal?[9];

        internal string InvoiceNo { get; set; }
        internal DateTime InvoiceDate { get; set; }
        internal CurrencyCodes Currency { get; set; }
        public InvoiceType Type { get; set; } = InvoiceType.Invoice;
        public string ReferenceOrderNo { get; set; }
        public string BusinessProcess { get; set; }

        /// <summary>
        /// invoiceNoAsReference is ignored in this stub, whereas ZUGFeRD-csharp stores it on the
        /// descriptor as InvoiceNoAsReference.
        /// </summary>
        public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency, string invoiceNoAsReference = "") =>
            new() { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, Currency = currency };

        public void AddNote(string note) => notes.Add(note);

        public void AddTradePaymentTerms(string description, DateTime? dueDate = null) => paymentTerms.Add((description, dueDate));

        public void SetSeller(string name, string postcode, string city, string street, CountryCodes country) => SetParty(seller, name, postcode, city, street, country);

        public void SetBuyer(string name, string postcode, string city, string street, CountryCodes country) => SetParty(buyer, name, postcode, city, street, country);

        private static void SetParty(Party party, string name, string postcode, string city, string street, CountryCodes country)
        {
            party.Name = name;
            party.Postcode = postcode;
            party.City = city;
            party.Street = street;
            party.Country = country;
        }

        public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID schemeID) => seller.TaxRegistrations.Add((no, schemeID));

        public void SetSellerContact(string name = "", string orgunit = "", string emailAddress = "", string phoneno = "")
        {
            seller.ContactName = name;
            seller.ContactDepartment = orgunit;
            seller.ContactEmail = emailAddress;
            seller.ContactPhone = phoneno;
        }

        /// <summary>
        /// The scheme argument is dropped here and in SetBuyerElectronicAddress, and PartyElement
        /// writes every electronic address with schemeID "EM"; the public library writes the scheme
        /// that was passed.
        /// </summary>
        public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) => seller.ElectronicAddress = address;

        public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) => buyer.ElectronicAddress = address;

        public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string information = "", string identifikationsnummer = null, string mandatsnummer = null)
        {
            paymentMeansCode = paymentCode;
            paymentInformation = information;
            creditorReference = identifikationsnummer;
            mandateReference = mandatsnummer;
        }

        /// <summary>
        /// id and bankleitzahl are ignored, and bankName is stored but never written, so only IBAN,
        /// BIC and account name reach the XML; the library keeps all of these on the account it
        /// adds.
        /// </summary>
        public void AddCreditorFinancialAccount(string iban, string bic, string id = null, string bankleitzahl = null, string bankName = null, string name = null) =>
            creditorAccounts.Add(new Account(iban, bic, bankName, name));

        public void AddDebitorFinancialAccount(string iban, string bic, string id = null, string bankleitzahl = null, string bankName = null) =>
            debitorAccounts.Add(new Account(iban, bic, bankName, null));

        /// <summary>
        /// grossUnitPrice is accepted but neither stored nor written in this stub, whereas the
        /// library keeps it on the line item as its gross price.
        /// </summary>
        public TradeLineItem AddTradeLineItem(string name, decimal? netUnitPrice, QuantityCodes unitCode, string description = null, decimal? grossUnitPrice = null,
            decimal billedQuantity = 0, decimal? lineTotalAmount = null, TaxTypes? taxType = null, TaxCategoryCodes? categoryCode = null, decimal taxPercent = 0,
            DateTime? billingPeriodStart = null, DateTime? billingPeriodEnd = null)
        {
            TradeLineItem item = new()
            {
                LineID = (lineItems.Count + 1).ToString(CultureInfo.InvariantCulture),
                Name = name, Description = description, NetUnitPrice = netUnitPrice, UnitCode = unitCode, BilledQuantity = billedQuantity,
                LineTotalAmount = lineTotalAmount, TaxType = taxType ?? TaxTypes.VAT, TaxCategoryCode = categoryCode ?? TaxCategoryCodes.S,
                TaxPercent = taxPercent, BillingPeriodStart = billingPeriodStart, BillingPeriodEnd = billingPeriodEnd
            };
            lineItems.Add(item);
            return item;
        }

        /// <summary>
        /// exemptionReasonCode is ignored in this stub, whereas the library keeps it on the tax
        /// entry.
        /// </summary>
        public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal calculatedAmount, TaxTypes typeCode, TaxCategoryCodes? categoryCode = null,
            string exemptionReason = null, string exemptionReasonCode = null) =>
            taxes.Add(new TradeTax(basisAmount, percent, calculatedAmount, typeCode, categoryCode ?? TaxCategoryCodes.S, exemptionReason));

        /// <summary>
        /// currencyCode is not stored here, nor in AddTradeCharge, whereas the library keeps the
        /// currency on each allowance or charge.
        /// </summary>
        public void AddTradeAllowance(decimal basisAmount, CurrencyCodes currencyCode, decimal actualAmount, decimal? percent, string reason,
            TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent) =>
            allowanceCharges.Add(new AllowanceCharge(false, basisAmount, actualAmount, percent, reason, new TradeTax(null, taxPercent, null, taxType, categoryCode, null)));

        public void AddTradeCharge(decimal basisAmount, CurrencyCodes currencyCode, decimal actualAmount, decimal? percent, string reason,
            TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent) =>
            allowanceCharges.Add(new AllowanceCharge(true, basisAmount, actualAmount, percent, reason, new TradeTax(null, taxPercent, null, taxType, categoryCode, null)));

        public void SetTotals(decimal? lineTotalAmount = null, decimal? chargeTotalAmount = null, decimal? allowanceTotalAmount = null, decimal? taxBasisAmount = null,
            decimal? taxTotalAmount = null, decimal? grandTotalAmount = null, decimal? totalPrepaidAmount = null, decimal? duePayableAmount = null, decimal? roundingAmount = null) =>
            totals = new[] { lineTotalAmount, chargeTotalAmount, allowanceTotalAmount, taxBasisAmount, taxTotalAmount, roundingAmount, grandTotalAmount, totalPrepaidAmount, duePayableAmount };

        /// <summary>
        /// version, profile and format are ignored: this stub writes one fixed CII layout with the
        /// XRechnung 3.0 guideline ID, whereas the library chooses its writer (CII or UBL) and its
        /// guideline ID from these arguments.
        /// </summary>
        public void Save(Stream stream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format)
        {
            using XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true });
            ToXml().Save(writer);
        }

        private XDocument ToXml()
        {
            XElement settlement = new(Ram + "ApplicableHeaderTradeSettlement",
                Opt("CreditorReferenceID", creditorReference),
                new XElement(Ram + "InvoiceCurrencyCode", Currency.ToString()),
                new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
                    new XElement(Ram + "TypeCode", ((int)paymentMeansCode).ToString(CultureInfo.InvariantCulture)),
                    Opt("Information", paymentInformation),
                    debitorAccounts.Select(a => new XElement(Ram + "PayerPartyDebtorFinancialAccount", new XElement(Ram + "IBANID", a.Iban))),
                    creditorAccounts.Select(a => new XElement(Ram + "PayeePartyCreditorFinancialAccount", new XElement(Ram + "IBANID", a.Iban), Opt("AccountName", a.Name))),
                    creditorAccounts.Where(a => !string.IsNullOrEmpty(a.Bic)).Select(a => new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution", new XElement(Ram + "BICID", a.Bic)))),
                taxes.Select(t => TaxElement("ApplicableTradeTax", t)),
                allowanceCharges.Select(a => AllowanceChargeElement(a.IsCharge, a.Basis, a.Actual, a.Percent, a.Reason, TaxElement("CategoryTradeTax", a.Tax))),
                paymentTerms.Select(t => new XElement(Ram + "SpecifiedTradePaymentTerms", Opt("Description", t.Description),
                    t.Due.HasValue ? new XElement(Ram + "DueDateDateTime", Date(t.Due.Value)) : null, Opt("DirectDebitMandateID", mandateReference))),
                new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                    new[] { "LineTotalAmount", "ChargeTotalAmount", "AllowanceTotalAmount", "TaxBasisTotalAmount", "TaxTotalAmount", "RoundingAmount", "GrandTotalAmount", "TotalPrepaidAmount", "DuePayableAmount" }
                        .Select((name, i) => totals[i].HasValue ? new XElement(Ram + name, name == "TaxTotalAmount" ? new XAttribute("currencyID", Currency.ToString()) : null, Amount(totals[i].Value)) : null)));

            return new XDocument(new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram), new XAttribute(XNamespace.Xmlns + "udt", Udt),
                new XElement(Rsm + "ExchangedDocumentContext",
                    BusinessProcess == null ? null : new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter", new XElement(Ram + "ID", BusinessProcess)),
                    new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", XRechnungGuideline))),
                new XElement(Rsm + "ExchangedDocument",
                    new XElement(Ram + "ID", InvoiceNo),
                    new XElement(Ram + "TypeCode", ((int)Type).ToString(CultureInfo.InvariantCulture)),
                    new XElement(Ram + "IssueDateTime", Date(InvoiceDate)),
                    notes.Select(n => new XElement(Ram + "IncludedNote", new XElement(Ram + "Content", n)))),
                new XElement(Rsm + "SupplyChainTradeTransaction",
                    lineItems.Select(LineElement),
                    new XElement(Ram + "ApplicableHeaderTradeAgreement",
                        Opt("BuyerReference", ReferenceOrderNo),
                        PartyElement("SellerTradeParty", seller),
                        PartyElement("BuyerTradeParty", buyer)),
                    new XElement(Ram + "ApplicableHeaderTradeDelivery"),
                    settlement)));
        }

        private XElement LineElement(TradeLineItem item) => new(Ram + "IncludedSupplyChainTradeLineItem",
            new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", item.LineID)),
            new XElement(Ram + "SpecifiedTradeProduct", new XElement(Ram + "Name", item.Name), Opt("Description", item.Description)),
            new XElement(Ram + "SpecifiedLineTradeAgreement",
                new XElement(Ram + "NetPriceProductTradePrice", new XElement(Ram + "ChargeAmount", Number(item.NetUnitPrice ?? 0)))),
            new XElement(Ram + "SpecifiedLineTradeDelivery",
                new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", item.UnitCode.ToString()), Number(item.BilledQuantity))),
            new XElement(Ram + "SpecifiedLineTradeSettlement",
                TaxElement("ApplicableTradeTax", new TradeTax(null, item.TaxPercent, null, item.TaxType, item.TaxCategoryCode, item.TaxExemptionReason)),
                item.BillingPeriodStart.HasValue || item.BillingPeriodEnd.HasValue
                    ? new XElement(Ram + "BillingSpecifiedPeriod",
                        item.BillingPeriodStart.HasValue ? new XElement(Ram + "StartDateTime", Date(item.BillingPeriodStart.Value)) : null,
                        item.BillingPeriodEnd.HasValue ? new XElement(Ram + "EndDateTime", Date(item.BillingPeriodEnd.Value)) : null)
                    : null,
                item.Allowances.Select(a => AllowanceChargeElement(false, a.Basis, a.Actual, a.Percent, a.Reason, null)),
                new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", new XElement(Ram + "LineTotalAmount", Amount(item.LineTotalAmount ?? 0)))));

        private static XElement PartyElement(string name, Party party) => new(Ram + name,
            new XElement(Ram + "Name", party.Name),
            party.ContactName == null ? null : new XElement(Ram + "DefinedTradeContact",
                new XElement(Ram + "PersonName", party.ContactName),
                Opt("DepartmentName", party.ContactDepartment),
                new XElement(Ram + "TelephoneUniversalCommunication", new XElement(Ram + "CompleteNumber", party.ContactPhone)),
                new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", party.ContactEmail))),
            new XElement(Ram + "PostalTradeAddress",
                new XElement(Ram + "PostcodeCode", party.Postcode),
                new XElement(Ram + "LineOne", party.Street),
                new XElement(Ram + "CityName", party.City),
                new XElement(Ram + "CountryID", party.Country.ToString())),
            party.ElectronicAddress == null ? null : new XElement(Ram + "URIUniversalCommunication",
                new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), party.ElectronicAddress)),
            party.TaxRegistrations.Select(t => new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", t.Scheme.ToString()), t.No))));

        private static XElement TaxElement(string name, TradeTax tax) => new(Ram + name,
            tax.Calculated.HasValue ? new XElement(Ram + "CalculatedAmount", Amount(tax.Calculated.Value)) : null,
            new XElement(Ram + "TypeCode", tax.Type.ToString()),
            Opt("ExemptionReason", tax.ExemptionReason),
            tax.Basis.HasValue ? new XElement(Ram + "BasisAmount", Amount(tax.Basis.Value)) : null,
            new XElement(Ram + "CategoryCode", tax.Category.ToString()),
            new XElement(Ram + "RateApplicablePercent", Number(tax.Percent)));

        private static XElement AllowanceChargeElement(bool isCharge, decimal basis, decimal actual, decimal? percent, string reason, XElement tax) =>
            new(Ram + "SpecifiedTradeAllowanceCharge",
                new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", isCharge ? "true" : "false")),
                percent.HasValue ? new XElement(Ram + "CalculationPercent", Number(percent.Value)) : null,
                new XElement(Ram + "BasisAmount", Amount(basis)),
                new XElement(Ram + "ActualAmount", Amount(actual)),
                Opt("Reason", reason),
                tax);

        private static XElement Opt(string name, string value) => string.IsNullOrEmpty(value) ? null : new XElement(Ram + name, value);
        private static XElement Date(DateTime date) => new(Udt + "DateTimeString", new XAttribute("format", "102"), date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Number(decimal value) => value.ToString("0.00##", CultureInfo.InvariantCulture);
    }

    public class TradeLineItem
    {
        internal sealed record Allowance(decimal Basis, decimal Actual, decimal? Percent, string Reason);
        internal readonly List<Allowance> Allowances = new();

        internal string LineID { get; set; }
        internal string Name { get; set; }
        internal string Description { get; set; }
        internal decimal? NetUnitPrice { get; set; }
        internal QuantityCodes UnitCode { get; set; }
        internal decimal BilledQuantity { get; set; }
        internal decimal? LineTotalAmount { get; set; }
        internal TaxTypes TaxType { get; set; }
        internal TaxCategoryCodes TaxCategoryCode { get; set; }
        internal decimal TaxPercent { get; set; }
        internal DateTime? BillingPeriodStart { get; set; }
        internal DateTime? BillingPeriodEnd { get; set; }
        public string TaxExemptionReason { get; set; }

        /// <summary>
        /// The currency argument is ignored in this stub, whereas the library keeps it on the
        /// allowance.
        /// </summary>
        public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal basisAmount, decimal actualAmount, decimal? chargePercentage, string reason) =>
            Allowances.Add(new Allowance(basisAmount, actualAmount, chargePercentage, reason));
    }
}
