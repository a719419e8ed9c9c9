/*
 * Turns one invoice from a SpesometroDataSet into a UBL 2 Invoice or CreditNote XML document,
 * returned as UTF-8 bytes without a byte order mark, and builds a file name for it. The
 * constructor fixes the single seller row and a profile configuration. CreateXml then builds the
 * header, the supplier and customer parties, any document allowance or charge, the tax total, the
 * monetary totals and one line element per product row, reading the invoice's child rows from the
 * shared dataset tables by InvoiceId. Tax and totals are recomputed from the product rows, grouped
 * by rate and natura, and each line's taxable amount carries a proportional share of any document
 * discount or charge. The chosen profile only switches optional elements on or off and changes
 * identifiers and number formatting, so both profiles go through the same code path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ElectronicInvoice.DataSources;

namespace ElectronicInvoice
{
    /// <summary>
    /// Holds no per-invoice state: each call to CreateXml or CreateFileName reads the rows it needs
    /// from the dataset, so one instance can export many invoices of the same seller in turn.
    /// </summary>
    internal class PdpUblInvoiceExporter
    {
        /// <summary>
        /// Root namespace for invoices. CreditNoteNamespace replaces it when TipoDocumento is TD04,
        /// and the root element name changes with it, so the namespace and the root name must be
        /// picked together.
        /// </summary>
        private static readonly XNamespace InvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private static readonly XNamespace CreditNoteNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
        /// <summary>
        /// The cac and cbc namespaces are declared once on the root through xmlns attributes, so
        /// every nested aggregate and basic element is written with those prefixes instead of
        /// repeating the namespace.
        /// </summary>
        private static readonly XNamespace CacNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private static readonly XNamespace CbcNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        /// <summary>
        /// Last step of GetBuyerReference, after the invoice's own BuyerReference column and the
        /// profile's value; both configurations built by Create also pass this same text as the
        /// profile value.
        /// </summary>
        private const string DefaultBuyerReference = "NA";
        /// <summary>
        /// Used by GetCurrency when Divisa is null or blank; the currency chosen once per invoice
        /// is written as currencyID on every amount element.
        /// </summary>
        private const string DefaultCurrency = "EUR";
        /// <summary>
        /// Unit code written when UnitaMisura is blank, and also for the piece-style spellings PZ,
        /// PC, PCS and NR in GetUnitCode.
        /// </summary>
        private const string DefaultUnitCode = "C62";
        /// <summary>
        /// Written as a document Note by AddFrenchLegalNotes, for invoices only and not for credit
        /// notes; the #PMD# prefix is kept as part of the note text.
        /// </summary>
        private const string PaymentDelayPenaltyNote =
            "#PMD#Tout retard de paiement engendre une penalite exigible a compter de la date d'echeance, calculee sur la base de trois fois le taux d'interet legal.";
        /// <summary>
        /// Second fixed note, added after PaymentDelayPenaltyNote; its 40 EUR figure is literal
        /// text and does not follow the document currency.
        /// </summary>
        private const string RecoveryCostsNote =
            "#PMT#Indemnite forfaitaire pour frais de recouvrement en cas de retard de paiement : 40 EUR.";
        /// <summary>
        /// Shared source of every child table. Rows are matched to an invoice by InvoiceId, or by
        /// CurrentInvoiceId for initial-invoice references, on every call.
        /// </summary>
        private readonly SpesometroDataSet dataSet;
        /// <summary>
        /// The one seller row that the constructor insists on; the supplier party, the registration
        /// note and the file name prefix are all read from it.
        /// </summary>
        private readonly SpesometroDataSet.SpesometroRecordCedentePrestatoreDTERow sellerRow;
        /// <summary>
        /// Built once from the UblExportProfile. Its flags are read throughout document building,
        /// so changing a profile changes the output in many places at once.
        /// </summary>
        private readonly UblProfileConfiguration profileConfiguration;

        /// <summary>
        /// Defaults to PeppolBisBillingV3, which Create maps to the same configuration as any other
        /// value except Flux2UblEn16931Fr.
        /// </summary>
        public PdpUblInvoiceExporter(SpesometroDataSet dataSet)
            : this(dataSet, UblExportProfile.PeppolBisBillingV3)
        {
        }

        /// <summary>
        /// Fails fast unless the seller table has exactly one row, because sellerRow is taken as
        /// row 0 and used for every export. Zero or two seller rows raise an exception before
        /// anything is built.
        /// </summary>
        public PdpUblInvoiceExporter(SpesometroDataSet dataSet, UblExportProfile profile)
        {
            if (dataSet == null) throw new ArgumentNullException("dataSet");
            if (dataSet.SpesometroRecordCedentePrestatoreDTE.Rows.Count != 1)
                throw new Exception(string.Format("Invalid RecordCedentePrestatoreDTE. Row count:{0}", dataSet.SpesometroRecordCedentePrestatoreDTE.Rows.Count));
            this.dataSet = dataSet;
            this.sellerRow = dataSet.SpesometroRecordCedentePrestatoreDTE.Rows[0] as SpesometroDataSet.SpesometroRecordCedentePrestatoreDTERow;
            // The configuration is fixed for the life of the exporter, so exporting with another
            // profile needs another instance.
            this.profileConfiguration = UblProfileConfiguration.Create(profile);
        }

        /// <summary>
        /// Builds the document with CreateDocument and serialises it as indented UTF-8 without a
        /// byte order mark, keeping the XML declaration. A missing invoice number, a missing line
        /// description or an invoice with no lines makes CreateDocument throw before any bytes
        /// exist.
        /// </summary>
        public byte[] CreateXml(
            SpesometroDataSet.SpesometroCessionarioDTERow customerRow,
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            XDocument document = CreateDocument(customerRow, invoiceRow);
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };

            using (MemoryStream stream = new MemoryStream())
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                document.Save(writer);
                // Flush is needed here because the writer is disposed only after ToArray has run,
                // on leaving the using block; without the flush, buffered output could be missing
                // from the returned bytes.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds sender_progressive_kind_number.xml, with characters that are invalid in file
        /// names replaced by underscores. For example, seller identifier IT123, progressive 7 and
        /// invoice number A/1 give IT123_7_Invoice_A_1.xml, and a blank number or progressive
        /// becomes PDPUBL.
        /// </summary>
        public string CreateFileName(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow, string progressive)
        {
            // The sender part is the seller's VAT identifier, fiscal code or establishment code,
            // in that order, or PDPUBL when none is set.
            string senderIdentifier = FirstNonEmpty(GetSellerIdentifier(), "PDPUBL");
            string invoiceNumber = SanitizeFileName(Optional(invoiceRow.Numero));
            string documentKind = IsCreditNote(invoiceRow) ? "CreditNote" : "Invoice";
            return string.Format("{0}_{1}_{2}_{3}.xml",
                SanitizeFileName(senderIdentifier),
                SanitizeFileName(progressive),
                documentKind,
                invoiceNumber);
        }

        /// <summary>
        /// Public so callers can get the same date the document uses. A null row, a null Data
        /// column or an unparseable value falls back to the current local time, so two exports of
        /// such an invoice can carry different dates.
        /// </summary>
        public static DateTime GetInvoiceDate(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            DateTime date;
            if (invoiceRow != null && !invoiceRow.IsDataNull() && TryParseDate(invoiceRow.Data, out date))
                return date;

            return DateTime.Now;
        }

        /// <summary>
        /// Adds the root's children in the element order that the UBL schema sequence requires.
        /// Header, parties, payment terms, allowances, totals and lines must stay in this order, or
        /// schema validation rejects the document.
        /// </summary>
        private XDocument CreateDocument(
            SpesometroDataSet.SpesometroCessionarioDTERow customerRow,
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (customerRow == null) throw new ArgumentNullException("customerRow");
            if (invoiceRow == null) throw new ArgumentNullException("invoiceRow");

            // Decided once and passed down. It switches the root name, the type code element and
            // the line element names, and it makes every amount, quantity and price absolute
            // through MonetaryValue.
            bool creditNote = IsCreditNote(invoiceRow);
            string currency = GetCurrency(invoiceRow);
            DateTime invoiceDate = GetInvoiceDate(invoiceRow);
            // The VAT rows are read only to find exemption reasons; every tax figure is recomputed
            // from the product rows.
            List<SpesometroDataSet.SpesometroDatiIVADTERow> vatRows = GetVatRows(invoiceRow);
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows = GetProductRows(invoiceRow);
            // An invoice with no product rows is rejected, because the UBL Invoice and CreditNote
            // schemas require at least one line.
            if (productRows.Count == 0)
                throw new Exception(string.Format("Cannot create PDP UBL XML for invoice {0}: no invoice lines found.", invoiceRow.Numero));

            XElement root = new XElement(
                (creditNote ? CreditNoteNamespace : InvoiceNamespace) + (creditNote ? "CreditNote" : "Invoice"),
                new XAttribute(XNamespace.Xmlns + "cac", CacNamespace),
                new XAttribute(XNamespace.Xmlns + "cbc", CbcNamespace));

            // Both configurations built by Create pass null here, so UBLVersionID is left out.
            if (!string.IsNullOrWhiteSpace(profileConfiguration.UblVersionId))
                root.Add(CbcElement("UBLVersionID", profileConfiguration.UblVersionId));

            root.Add(CbcElement("CustomizationID", profileConfiguration.CustomizationId));
            root.Add(CbcElement("ProfileID", profileConfiguration.ProfileId));
            // Required throws when Numero is blank, so an invoice number is mandatory for export.
            root.Add(CbcElement("ID", Required(Optional(invoiceRow.Numero), "invoice number")));
            root.Add(CbcElement("IssueDate", FormatDate(invoiceDate)));
            // DueDate reuses the issue date, and credit notes get no DueDate at all.
            if (!creditNote)
                root.Add(CbcElement("DueDate", FormatDate(invoiceDate)));
            // Credit notes carry the fixed code 381. Invoices map TipoDocumento through
            // MapInvoiceTypeCode, which also yields 380 for a null type.
            if (creditNote)
                root.Add(CbcElement("CreditNoteTypeCode", "381"));
            else
                root.Add(CbcElement("InvoiceTypeCode", MapInvoiceTypeCode(invoiceRow.IsTipoDocumentoNull() ? null : invoiceRow.TipoDocumento)));
            // The registration note and the two fixed legal notes are written for every invoice
            // under either profile, before any profile-dependent notes.
            if (!creditNote)
                AddFrenchLegalNotes(root);
            if (profileConfiguration.IncludeDocumentNotes)
                AddDocumentNotes(root, customerRow, invoiceRow);
            root.Add(CbcElement("DocumentCurrencyCode", currency));
            // Never empty, because GetBuyerReference ends in DefaultBuyerReference.
            root.Add(CbcElement("BuyerReference", GetBuyerReference(invoiceRow)));

            XElement orderReference = CreateOrderReference(invoiceRow);
            if (orderReference != null)
                root.Add(orderReference);

            // Adds one BillingReference per initial-invoice row linked to this invoice, and none
            // when no such row exists.
            foreach (XElement billingReference in CreateBillingReferences(invoiceRow))
                root.Add(billingReference);

            foreach (XElement despatchDocumentReference in CreateDespatchDocumentReferences(invoiceRow))
                root.Add(despatchDocumentReference);

            root.Add(CreateAccountingSupplierParty());
            root.Add(CreateAccountingCustomerParty(customerRow, invoiceRow));

            // Payment terms are computed under every profile and then dropped when the profile
            // excludes them or when CreatePaymentTerms returns null.
            XElement paymentTerms = CreatePaymentTerms(invoiceRow, productRows, currency, creditNote);
            if (profileConfiguration.IncludePaymentTerms && paymentTerms != null)
                root.Add(paymentTerms);

            // Adds at most one document-level AllowanceCharge, from the invoice's ScontoImporto;
            // it must come before the TaxTotal in the UBL sequence.
            foreach (XElement allowanceCharge in CreateDocumentAllowanceCharges(invoiceRow, currency))
                root.Add(allowanceCharge);

            // TaxTotal and LegalMonetaryTotal rebuild the tax from the same grouping and the same
            // GetTaxableAmount shares, so the TaxTotal figure matches the tax inside
            // TaxInclusiveAmount.
            root.Add(CreateTaxTotal(invoiceRow, vatRows, productRows, currency, creditNote));
            root.Add(CreateLegalMonetaryTotal(invoiceRow, productRows, currency, creditNote));

            // Lines are written sorted by NumeroLinea, with unnumbered rows last in their dataset
            // order, since OrderBy is stable. The fallback counter advances for every line
            // written, so an unnumbered row gets its 1-based position in this sorted sequence.
            int fallbackLineNumber = 1;
            foreach (SpesometroDataSet.SpesometroBeniServiziDTERow productRow in productRows.OrderBy(row => row.IsNumeroLineaNull() ? int.MaxValue : row.NumeroLinea))
                root.Add(CreateDocumentLine(productRow, currency, creditNote, fallbackLineNumber++));

            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        /// <summary>
        /// The seller's endpoint prefers the establishment code over the VAT identifier, and its
        /// party identifier prefers the establishment code over the fiscal code.
        /// </summary>
        private XElement CreateAccountingSupplierParty()
        {
            string establishmentIdentifier = GetSellerEstablishmentIdentifier();
            string legalIdentifier = GetSellerLegalIdentifier();
            string vatIdentifier = GetSellerVatIdentifier();
            string endpointIdentifier = FirstNonEmpty(establishmentIdentifier, vatIdentifier);
            // Country used only for scheme detection: NazioneSede first, then IdPaese. A null
            // result makes IsFrenchCountryCode see IT, so the French-country case does not apply.
            string countryCode = FirstNonEmpty(
                sellerRow.IsNazioneSedeNull() ? null : sellerRow.NazioneSede,
                sellerRow.IsIdPaeseNull() ? null : sellerRow.IdPaese);

            // Passing endpointIdentifier also as the override makes CreateParty write exactly this
            // value and not the fiscal code. The scheme comes from GetEndpointSchemeId without the
            // destination-code case. The seller's PartyIdentification depends on the profile,
            // while the customer's is always requested.
            XElement party = CreateParty(
                endpointIdentifier: endpointIdentifier,
                partyIdentifier: FirstNonEmpty(establishmentIdentifier, legalIdentifier),
                taxIdentifier: vatIdentifier,
                legalIdentifier: legalIdentifier,
                partyName: GetSellerName(),
                includePartyIdentification: profileConfiguration.IncludeSupplierPartyIdentification,
                street: sellerRow.IsIndirizzoSedeNull() ? null : sellerRow.IndirizzoSede,
                streetNumber: sellerRow.IsNumeroCivicoSedeNull() ? null : sellerRow.NumeroCivicoSede,
                city: sellerRow.IsComuneSedeNull() ? null : sellerRow.ComuneSede,
                postalCode: sellerRow.IsCAPSedeNull() ? null : sellerRow.CAPSede,
                province: sellerRow.IsProvinciaSedeNull() ? null : sellerRow.ProvinciaSede,
                country: sellerRow.IsNazioneSedeNull() ? null : sellerRow.NazioneSede,
                fallbackCountry: sellerRow.IsIdPaeseNull() ? null : sellerRow.IdPaese,
                companyLegalForm: GetSellerCompanyLegalForm(),
                endpointValueOverride: endpointIdentifier,
                endpointSchemeIdOverride: GetEndpointSchemeId(endpointIdentifier, countryCode, false));

            return new XElement(CacNamespace + "AccountingSupplierParty", party);
        }

        /// <summary>
        /// The customer's establishment code comes from its own row first, then from the invoice
        /// row's EstablishmentFiscalCode column. Its endpoint is the invoice destination code or,
        /// failing that, its fiscal code.
        /// </summary>
        private XElement CreateAccountingCustomerParty(
            SpesometroDataSet.SpesometroCessionarioDTERow customerRow,
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            string establishmentIdentifier = FirstNonEmpty(
                GetCustomerEstablishmentIdentifier(customerRow),
                GetEstablishmentIdentifier(invoiceRow));
            string legalIdentifier = GetCustomerLegalIdentifier(customerRow);
            string vatIdentifier = GetCustomerVatIdentifier(customerRow);
            string endpointIdentifier = GetCustomerEndpointIdentifier(invoiceRow, legalIdentifier);

            // includePartyIdentification is the literal true here, so the customer gets a
            // PartyIdentification whenever an establishment code or fiscal code exists.
            XElement party = CreateParty(
                endpointIdentifier: endpointIdentifier,
                partyIdentifier: FirstNonEmpty(establishmentIdentifier, legalIdentifier),
                taxIdentifier: vatIdentifier,
                legalIdentifier: legalIdentifier,
                partyName: GetCustomerName(customerRow),
                includePartyIdentification: true,
                street: customerRow.IsIndirizzoSedeNull() ? null : customerRow.IndirizzoSede,
                streetNumber: customerRow.IsNumeroCivicoSedeNull() ? null : customerRow.NumeroCivicoSede,
                city: customerRow.IsComuneSedeNull() ? null : customerRow.ComuneSede,
                postalCode: customerRow.IsCAPSedeNull() ? null : customerRow.CAPSede,
                province: customerRow.IsProvinciaSedeNull() ? null : customerRow.ProvinciaSede,
                country: customerRow.IsNazioneSedeNull() ? null : customerRow.NazioneSede,
                fallbackCountry: customerRow.IsIdPaeseNull() ? null : customerRow.IdPaese,
                endpointValueOverride: endpointIdentifier,
                endpointSchemeIdOverride: GetCustomerEndpointSchemeId(customerRow, invoiceRow, endpointIdentifier));

            return new XElement(CacNamespace + "AccountingCustomerParty", party);
        }

        /// <summary>
        /// Builds the Party content shared by both parties. The child order EndpointID,
        /// PartyIdentification, PartyName, PostalAddress, PartyTaxScheme, PartyLegalEntity follows
        /// the UBL sequence. Optional pieces are skipped when blank, except PostalAddress, which is
        /// always added with at least a country.
        /// </summary>
        private XElement CreateParty(
            string endpointIdentifier,
            string partyIdentifier,
            string taxIdentifier,
            string legalIdentifier,
            string partyName,
            bool includePartyIdentification,
            string street,
            string streetNumber,
            string city,
            string postalCode,
            string province,
            string country,
            string fallbackCountry,
            string companyLegalForm = null,
            string endpointValueOverride = null,
            string endpointSchemeIdOverride = null)
        {
            XElement party = new XElement(CacNamespace + "Party");
            // The country falls back from NazioneSede to IdPaese and then to IT.
            string countryCode = FirstNonEmpty(country, fallbackCountry, "IT");

            if (!string.IsNullOrWhiteSpace(endpointIdentifier))
            {
                // The endpoint value is the override when set, else the fiscal code, else an empty
                // string; endpointIdentifier only decides whether an EndpointID is written at all.
                string endpointValue = FirstNonEmpty(endpointValueOverride, legalIdentifier ?? "");
                // When no override scheme is given, GetEndpointSchemeId is called as a
                // destination-code header and so returns 0225.
                string schemeId = FirstNonEmpty(endpointSchemeIdOverride, GetEndpointSchemeId(endpointIdentifier, countryCode, true));
                party.Add(CbcIdentifierElement("EndpointID", endpointValue, schemeId));
            }

            // The schemeID is set only when the identifier is fourteen digits after normalising;
            // any other identifier gets a bare ID.
            if (includePartyIdentification && !string.IsNullOrWhiteSpace(partyIdentifier))
                party.Add(new XElement(CacNamespace + "PartyIdentification",
                    CbcIdentifierElement("ID", partyIdentifier, GetIdentifierSchemeId(partyIdentifier))));

            // PartyName and RegistrationName both come from partyName. PartyName depends on the
            // profile, while RegistrationName is written whenever the name is not blank.
            if (profileConfiguration.IncludePartyName && !string.IsNullOrWhiteSpace(partyName))
                party.Add(new XElement(CacNamespace + "PartyName", CbcElement("Name", partyName.Trim())));

            party.Add(CreatePostalAddress(street, streetNumber, city, postalCode, province, countryCode));

            // PartyTaxScheme appears only with a VAT identifier, which CreateVatIdentifier has
            // already prefixed with a country code.
            if (!string.IsNullOrWhiteSpace(taxIdentifier))
            {
                party.Add(new XElement(CacNamespace + "PartyTaxScheme",
                    CbcElement("CompanyID", taxIdentifier),
                    CreateTaxScheme()));
            }

            XElement partyLegalEntity = new XElement(CacNamespace + "PartyLegalEntity");
            AddTextElement(partyLegalEntity, "RegistrationName", partyName);
            // The fiscal code is written as CompanyID with the fixed schemeID 0002, whatever its
            // format.
            if (!string.IsNullOrWhiteSpace(legalIdentifier))
                partyLegalEntity.Add(CbcElement("CompanyID", legalIdentifier, "0002"));
            AddTextElement(partyLegalEntity, "CompanyLegalForm", companyLegalForm);
            // An empty PartyLegalEntity is not added, so a party with no name, no fiscal code and
            // no legal form has none.
            if (partyLegalEntity.HasElements)
                party.Add(partyLegalEntity);

            return party;
        }

        /// <summary>
        /// Blank values are skipped by AddTextElement. The street number and the province are
        /// written only under the detailed-address profile.
        /// </summary>
        private XElement CreatePostalAddress(
            string street,
            string streetNumber,
            string city,
            string postalCode,
            string province,
            string country)
        {
            XElement postalAddress = new XElement(CacNamespace + "PostalAddress");
            AddTextElement(postalAddress, "StreetName", street);
            if (profileConfiguration.IncludeDetailedPostalAddress)
                AddTextElement(postalAddress, "AdditionalStreetName", streetNumber);
            AddTextElement(postalAddress, "CityName", city);
            AddTextElement(postalAddress, "PostalZone", postalCode);
            if (profileConfiguration.IncludeDetailedPostalAddress)
                AddTextElement(postalAddress, "CountrySubentity", province);
            // When there is no street but there is a street number, the number is repeated as an
            // AddressLine; when a street is present, the number goes only in AdditionalStreetName.
            if (profileConfiguration.IncludeDetailedPostalAddress &&
                string.IsNullOrWhiteSpace(street) &&
                !string.IsNullOrWhiteSpace(streetNumber))
            {
                postalAddress.Add(new XElement(CacNamespace + "AddressLine", CbcElement("Line", streetNumber)));
            }

            // NormalizeCountryCode uppercases the code and turns blank into IT, so Country is
            // never empty.
            postalAddress.Add(new XElement(CacNamespace + "Country",
                CbcElement("IdentificationCode", NormalizeCountryCode(country))));
            return postalAddress;
        }

        /// <summary>
        /// Reads the OrderNumber column by name. The whole OrderReference is left out when the
        /// table has no such column or its value is blank.
        /// </summary>
        private XElement CreateOrderReference(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            string orderNumber = GetInvoiceString(invoiceRow, "OrderNumber");
            if (string.IsNullOrWhiteSpace(orderNumber))
                return null;

            return new XElement(CacNamespace + "OrderReference", CbcElement("ID", orderNumber));
        }

        /// <summary>
        /// Lazily yields one BillingReference per FatturaIniziale row whose CurrentInvoiceId is
        /// this invoice. The ID is added only when Numero is present, and IssueDate only when Data
        /// is present and parseable; the date is rewritten as yyyy-MM-dd.
        /// </summary>
        private IEnumerable<XElement> CreateBillingReferences(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            IEnumerable<SpesometroDataSet.SpesometroFatturaInizialeDTERow> rows = this.dataSet.SpesometroFatturaInizialeDTE
                .Cast<SpesometroDataSet.SpesometroFatturaInizialeDTERow>()
                .Where(row => row.CurrentInvoiceId == invoiceRow.InvoiceId);

            foreach (SpesometroDataSet.SpesometroFatturaInizialeDTERow row in rows)
            {
                XElement documentReference = new XElement(CacNamespace + "InvoiceDocumentReference");
                if (!row.IsNumeroNull())
                    documentReference.Add(CbcElement("ID", row.Numero));

                DateTime issueDate;
                if (!row.IsDataNull() && TryParseDate(row.Data, out issueDate))
                    documentReference.Add(CbcElement("IssueDate", FormatDate(issueDate)));

                yield return new XElement(CacNamespace + "BillingReference", documentReference);
            }
        }

        /// <summary>
        /// Only the Flux2 profile asks for despatch references. Rows of this invoice with a
        /// non-blank NumeroDDT are grouped on the trimmed number, so several rows for the same note
        /// yield one reference, in first-seen order.
        /// </summary>
        private IEnumerable<XElement> CreateDespatchDocumentReferences(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (!profileConfiguration.IncludeDespatchDocumentReferences)
                yield break;

            IEnumerable<SpesometroDataSet.SpesometroDDTRow> rows = this.dataSet.SpesometroDDT
                .Cast<SpesometroDataSet.SpesometroDDTRow>()
                .Where(row => !row.IsInvoiceIdNull() && row.InvoiceId == invoiceRow.InvoiceId && !row.IsNumeroDDTNull() && !string.IsNullOrWhiteSpace(row.NumeroDDT))
                .GroupBy(row => row.NumeroDDT.Trim())
                .Select(group => group.First());

            foreach (SpesometroDataSet.SpesometroDDTRow row in rows)
            {
                yield return new XElement(CacNamespace + "DespatchDocumentReference",
                    CbcElement("ID", row.NumeroDDT.Trim()));
            }
        }

        /// <summary>
        /// Yields nothing for a null or zero ScontoImporto. A positive value is a discount and a
        /// negative one a charge, written as its absolute value, so -12.5 becomes a charge of
        /// 12.50. No base amount is passed, so no percentage is written at document level.
        /// </summary>
        private IEnumerable<XElement> CreateDocumentAllowanceCharges(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            string currency)
        {
            if (!invoiceRow.IsScontoImportoNull() && invoiceRow.ScontoImporto != 0)
                yield return CreateAllowanceCharge(invoiceRow.ScontoImporto < 0, Math.Abs(invoiceRow.ScontoImporto), null, currency);
        }

        /// <summary>
        /// Returns null, which leaves PaymentTerms out, when GetPayableAmount gives zero or less.
        /// </summary>
        private XElement CreatePaymentTerms(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            string currency,
            bool creditNote)
        {
            decimal payableAmount = GetPayableAmount(invoiceRow, productRows, creditNote);
            if (payableAmount <= 0)
                return null;

            return new XElement(CacNamespace + "PaymentTerms",
                CbcElement("Note", CreatePaymentTermsNote(invoiceRow, currency)));
        }

        /// <summary>
        /// Builds one text from all payment rows of the invoice. Each row contributes its method,
        /// code and amount where present, joined by commas, and rows are joined by semicolons. For
        /// example, method A and amount 100 in EUR give Complete payment: method A, amount 100.00
        /// EUR. With no rows, or rows without any of these fields, the text is just Complete
        /// payment.
        /// </summary>
        private string CreatePaymentTermsNote(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            string currency)
        {
            List<SpesometroDataSet.SpesometroDatiPagamentoDTERow> paymentRows = GetPaymentRows(invoiceRow);
            if (paymentRows.Count == 0)
                return "Complete payment";

            List<string> details = new List<string>();
            foreach (SpesometroDataSet.SpesometroDatiPagamentoDTERow row in paymentRows)
            {
                List<string> parts = new List<string>();
                if (!row.IsModalitaPagamentoNull()) parts.Add("method " + row.ModalitaPagamento);
                if (!row.IsCodicePagamentoNull()) parts.Add("code " + row.CodicePagamento);
                if (!row.IsImportoPagamentoNull()) parts.Add("amount " + FormatMoney(row.ImportoPagamento) + " " + currency);
                if (parts.Count > 0) details.Add(string.Join(", ", parts.ToArray()));
            }

            return details.Count == 0
                ? "Complete payment"
                : "Complete payment: " + string.Join("; ", details.ToArray());
        }

        /// <summary>
        /// Groups the lines by rate and trimmed natura, counting a null rate as 0. Each group's
        /// taxable amount is the sum of its lines' GetTaxableAmount shares, and its tax is rounded
        /// once per group: lines of 100 and 50.50 at rate 22 give 150.50 and 33.11. The total
        /// TaxAmount is the sum of the rounded group taxes.
        /// </summary>
        private XElement CreateTaxTotal(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroDatiIVADTERow> vatRows,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            string currency,
            bool creditNote)
        {
            List<XElement> subtotals = new List<XElement>();
            decimal totalTaxAmount = 0;

            // Natura is compared case-sensitively when grouping, so N3 and n3 form separate
            // subtotals, while FindTaxExemptionReason matches them case-insensitively.
            foreach (var group in productRows.GroupBy(row => new
            {
                Percent = row.IsAliquotaNull() ? 0 : row.Aliquota,
                Natura = Optional(row.IsNaturaNull() ? null : row.Natura)
            }))
            {
                // Each GetTaxableAmount call sums the whole list again, so the work grows with the
                // square of the number of lines.
                decimal taxableAmount = group.Sum(row => GetTaxableAmount(invoiceRow, productRows, row, creditNote));
                decimal taxAmount = CalculateTaxAmount(taxableAmount, group.Key.Percent);
                totalTaxAmount += taxAmount;

                // Each subtotal's exemption reason comes from the first VAT row with the same rate
                // and natura.
                subtotals.Add(new XElement(CacNamespace + "TaxSubtotal",
                    CbcAmountElement("TaxableAmount", taxableAmount, currency),
                    CbcAmountElement("TaxAmount", taxAmount, currency),
                    CreateTaxCategory(group.Key.Percent, group.Key.Natura, FindTaxExemptionReason(vatRows, group.Key.Percent, group.Key.Natura))));
            }

            // The total is built after the loop because its TaxAmount needs the summed group
            // taxes, yet it must come before the subtotals in the element order.
            XElement taxTotal = new XElement(CacNamespace + "TaxTotal",
                CbcAmountElement("TaxAmount", totalTaxAmount, currency));

            foreach (XElement subtotal in subtotals)
                taxTotal.Add(subtotal);

            return taxTotal;
        }

        /// <summary>
        /// TaxExclusiveAmount is LineExtensionAmount minus the document allowance plus the document
        /// charge. For example, lines summing 102.05 with ScontoImporto 5 give 97.05.
        /// </summary>
        private XElement CreateLegalMonetaryTotal(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            string currency,
            bool creditNote)
        {
            decimal lineExtensionAmount = productRows.Sum(row => GetLineExtensionAmount(row, creditNote));
            decimal documentAllowanceAmount = GetDocumentAllowanceTotalAmount(invoiceRow);
            decimal documentChargeAmount = GetDocumentChargeTotalAmount(invoiceRow);
            decimal taxExclusiveAmount = lineExtensionAmount - documentAllowanceAmount + documentChargeAmount;
            // Recomputes the tax exactly as CreateTaxTotal does, so TaxInclusiveAmount equals
            // TaxExclusiveAmount plus the TaxTotal figure, rounded to cents.
            decimal taxAmount = productRows
                .GroupBy(row => new
                {
                    Percent = row.IsAliquotaNull() ? 0 : row.Aliquota,
                    Natura = Optional(row.IsNaturaNull() ? null : row.Natura)
                })
                .Sum(group => CalculateTaxAmount(group.Sum(row => GetTaxableAmount(invoiceRow, productRows, row, creditNote)), group.Key.Percent));
            decimal taxInclusiveAmount = RoundMoney(taxExclusiveAmount + taxAmount);
            decimal invoiceTotalAmount = RoundMoney(GetInvoiceTotalAmount(invoiceRow, productRows, creditNote));
            decimal payableAmount = RoundMoney(GetPayableAmount(invoiceRow, productRows, creditNote));
            decimal payableRoundingAmount = RoundMoney(payableAmount - taxInclusiveAmount + invoiceTotalAmount);

            XElement totals = new XElement(CacNamespace + "LegalMonetaryTotal",
                CbcAmountElement("LineExtensionAmount", lineExtensionAmount, currency),
                CbcAmountElement("TaxExclusiveAmount", taxExclusiveAmount, currency),
                CbcAmountElement("TaxInclusiveAmount", taxInclusiveAmount, currency));

            // The allowance and charge totals are written only when non-zero. At most one of them
            // is non-zero, since both come from the sign of the same ScontoImporto.
            if (documentAllowanceAmount != 0)
                totals.Add(CbcAmountElement("AllowanceTotalAmount", documentAllowanceAmount, currency));
            if (documentChargeAmount != 0)
                totals.Add(CbcAmountElement("ChargeTotalAmount", documentChargeAmount, currency));

            totals.Add(CbcAmountElement("PrepaidAmount", invoiceTotalAmount, currency));
            if (payableRoundingAmount != 0)
                totals.Add(CbcAmountElement("PayableRoundingAmount", payableRoundingAmount, currency));
            totals.Add(CbcAmountElement("PayableAmount", payableAmount, currency));
            return totals;
        }

        /// <summary>
        /// Builds one InvoiceLine or CreditNoteLine. For a credit note, MonetaryValue makes every
        /// amount and quantity positive: a row with Quantita -2 and PrezzoTotale -40 gives
        /// CreditedQuantity 2 and LineExtensionAmount 40.00. A null Quantita counts as 1.
        /// </summary>
        private XElement CreateDocumentLine(
            SpesometroDataSet.SpesometroBeniServiziDTERow productRow,
            string currency,
            bool creditNote,
            int fallbackLineNumber)
        {
            string quantityElementName = creditNote ? "CreditedQuantity" : "InvoicedQuantity";
            string lineElementName = creditNote ? "CreditNoteLine" : "InvoiceLine";
            XElement line = new XElement(CacNamespace + lineElementName);
            string lineNote = CreateLineNote(productRow);

            // An explicit NumeroLinea wins; the counter from CreateDocument is used only when it
            // is null.
            line.Add(CbcElement("ID", productRow.IsNumeroLineaNull()
                ? fallbackLineNumber.ToString(CultureInfo.InvariantCulture)
                : productRow.NumeroLinea.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrWhiteSpace(lineNote))
                line.Add(CbcElement("Note", lineNote));
            line.Add(new XElement(CbcNamespace + quantityElementName,
                new XAttribute("unitCode", GetUnitCode(productRow)),
                FormatLineQuantity(MonetaryValue(productRow.IsQuantitaNull() ? 1 : productRow.Quantita, creditNote))));

            decimal lineExtensionAmount = GetLineExtensionAmount(productRow, creditNote);
            line.Add(CbcAmountElement("LineExtensionAmount", lineExtensionAmount, currency));

            // A line-level ScontoImporto becomes its own AllowanceCharge: a discount when
            // positive, a charge when negative. The line total PrezzoTotale serves as the base for
            // the percentage.
            if (!productRow.IsScontoImportoNull() && productRow.ScontoImporto != 0)
            {
                decimal allowanceBaseAmount = productRow.IsPrezzoTotaleNull() ? 0 : MonetaryValue(productRow.PrezzoTotale, creditNote);
                line.Add(CreateAllowanceCharge(productRow.ScontoImporto < 0, Math.Abs(productRow.ScontoImporto), allowanceBaseAmount, currency));
            }

            line.Add(CreateItem(productRow));

            // A null PrezzoUnitario is written as a price of 0.
            XElement price = new XElement(CacNamespace + "Price",
                CbcPriceAmountElement("PriceAmount", MonetaryValue(productRow.IsPrezzoUnitarioNull() ? 0 : productRow.PrezzoUnitario, creditNote), currency));
            // BaseQuantity 1, in the product's unit, is added only under the Flux2 profile. With
            // four-decimal formatting a price of 12.5 is written as 12.5000 and a quantity of 2 as
            // 2.0000; otherwise they are 12.50 and 2.
            if (profileConfiguration.IncludePriceBaseQuantity)
                price.Add(new XElement(CbcNamespace + "BaseQuantity",
                    new XAttribute("unitCode", GetUnitCode(productRow)),
                    FormatLineQuantity(1)));
            line.Add(price);

            return line;
        }

        /// <summary>
        /// The item name is the description, else the article code. Required throws when both are
        /// blank, so every line needs one of them.
        /// </summary>
        private XElement CreateItem(SpesometroDataSet.SpesometroBeniServiziDTERow productRow)
        {
            XElement item = new XElement(CacNamespace + "Item",
                CbcElement("Name", Required(FirstNonEmpty(
                    productRow.IsDescrizioneNull() ? null : productRow.Descrizione,
                    productRow.IsCodiceArticoloValoreNull() ? null : productRow.CodiceArticoloValore), "line description")));

            // Under the Flux2 profile the trimmed article code is also written as
            // SellersItemIdentification.
            if (profileConfiguration.IncludeItemIdentification &&
                !productRow.IsCodiceArticoloValoreNull() &&
                !string.IsNullOrWhiteSpace(productRow.CodiceArticoloValore))
            {
                item.Add(new XElement(CacNamespace + "SellersItemIdentification",
                    CbcElement("ID", productRow.CodiceArticoloValore.Trim())));
            }

            // The line's category carries the rate and natura but no exemption reason text, unlike
            // the subtotals.
            item.Add(CreateClassifiedTaxCategory(
                productRow.IsAliquotaNull() ? 0 : productRow.Aliquota,
                productRow.IsNaturaNull() ? null : productRow.Natura,
                null));
            return item;
        }

        /// <summary>
        /// chargeIndicator true means a charge, and the reason is the fixed word Charge or
        /// Discount. MultiplierFactorNumeric and BaseAmount are written together, only with
        /// IncludeAllowanceBaseAndPercentage and only when a base is given whose rounded absolute
        /// value is non-zero, which also avoids dividing by zero. For example, amount 5 on a base
        /// of -50 gives factor 10 and BaseAmount 50.00.
        /// </summary>
        private XElement CreateAllowanceCharge(bool chargeIndicator, decimal amount, decimal? baseAmount, string currency)
        {
            XElement allowanceCharge = new XElement(CacNamespace + "AllowanceCharge",
                CbcElement("ChargeIndicator", chargeIndicator ? "true" : "false"),
                CbcElement("AllowanceChargeReason", chargeIndicator ? "Charge" : "Discount"));

            decimal effectiveBaseAmount = baseAmount.HasValue ? Math.Abs(baseAmount.Value) : 0;
            if (profileConfiguration.IncludeAllowanceBaseAndPercentage &&
                baseAmount.HasValue &&
                RoundMoney(effectiveBaseAmount) != 0)
                allowanceCharge.Add(CbcElement("MultiplierFactorNumeric", FormatPercentage(amount / effectiveBaseAmount * 100)));

            allowanceCharge.Add(CbcAmountElement("Amount", amount, currency));
            if (profileConfiguration.IncludeAllowanceBaseAndPercentage && baseAmount.HasValue && RoundMoney(effectiveBaseAmount) != 0)
                allowanceCharge.Add(CbcAmountElement("BaseAmount", effectiveBaseAmount, currency));
            return allowanceCharge;
        }

        /// <summary>
        /// Same content as a TaxCategory; only the element name changes, because item categories
        /// are written as ClassifiedTaxCategory.
        /// </summary>
        private XElement CreateClassifiedTaxCategory(decimal percent, string natura, string reason)
        {
            XElement taxCategory = CreateTaxCategory(percent, natura, reason);
            taxCategory.Name = CacNamespace + "ClassifiedTaxCategory";
            return taxCategory;
        }

        /// <summary>
        /// The children are written in the order ID, Percent, exemption code, exemption reason,
        /// TaxScheme.
        /// </summary>
        private XElement CreateTaxCategory(decimal percent, string natura, string reason)
        {
            XElement taxCategory = new XElement(CacNamespace + "TaxCategory",
                CbcElement("ID", MapTaxCategoryId(percent, natura)));

            taxCategory.Add(CbcElement("Percent", FormatPercent(percent)));

            // The natura is written as TaxExemptionReasonCode only for a zero rate, so a natura on
            // a taxed line changes neither the code nor the S category.
            if (!string.IsNullOrWhiteSpace(natura) && percent == 0)
                taxCategory.Add(CbcElement("TaxExemptionReasonCode", natura));
            if (!string.IsNullOrWhiteSpace(reason))
                taxCategory.Add(CbcElement("TaxExemptionReason", reason));

            taxCategory.Add(CreateTaxScheme());
            return taxCategory;
        }

        /// <summary>
        /// Returns the RiferimentoNormativo of the first VAT row with the same rate and a natura
        /// that is equal after trimming, ignoring case. Returns null when no row matches or the
        /// matching row has no reference.
        /// </summary>
        private string FindTaxExemptionReason(
            List<SpesometroDataSet.SpesometroDatiIVADTERow> vatRows,
            decimal percent,
            string natura)
        {
            foreach (SpesometroDataSet.SpesometroDatiIVADTERow row in vatRows)
            {
                decimal rowPercent = row.IsAliquotaNull() ? 0 : row.Aliquota;
                string rowNatura = Optional(row.IsNaturaNull() ? null : row.Natura);
                if (rowPercent == percent && string.Equals(rowNatura, Optional(natura), StringComparison.OrdinalIgnoreCase))
                    return row.IsRiferimentoNormativoNull() ? null : row.RiferimentoNormativo;
            }

            return null;
        }

        /// <summary>
        /// PrezzoTotale as the line amount, 0 when null, made positive for credit notes.
        /// </summary>
        private decimal GetLineExtensionAmount(SpesometroDataSet.SpesometroBeniServiziDTERow productRow, bool creditNote)
        {
            return MonetaryValue(productRow.IsPrezzoTotaleNull() ? 0 : productRow.PrezzoTotale, creditNote);
        }

        /// <summary>
        /// A line's amount less its share of the document allowance, or plus its share of the
        /// charge, so that the taxable amounts add up to TaxExclusiveAmount. The shares follow the
        /// line amounts; each is the step of the rounded running share at its line, so they add up
        /// to the whole: lines of 80, 19.05 and 3 with ScontoImporto 5 take 3.92, 0.93 and 0.15.
        /// </summary>
        private decimal GetTaxableAmount(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            SpesometroDataSet.SpesometroBeniServiziDTERow productRow,
            bool creditNote)
        {
            decimal lineAmount = GetLineExtensionAmount(productRow, creditNote);
            // Charge minus allowance, so a document discount gives a negative adjustment that
            // lowers each line's taxable amount.
            decimal adjustment = GetDocumentChargeTotalAmount(invoiceRow) - GetDocumentAllowanceTotalAmount(invoiceRow);
            decimal linesAmount = productRows.Sum(row => GetLineExtensionAmount(row, creditNote));
            // With no discount or charge, or with lines summing to zero, each line keeps its own
            // amount; this also avoids dividing by zero.
            if (adjustment == 0 || linesAmount == 0)
                return lineAmount;

            // The share depends on the row's position in productRows, which is dataset order, not
            // the NumeroLinea order used for output. The last row in the list takes up the
            // rounding, so the shares sum to the adjustment rounded to cents.
            decimal before = productRows.Take(productRows.IndexOf(productRow)).Sum(row => GetLineExtensionAmount(row, creditNote));
            return lineAmount + RoundMoney(adjustment * (before + lineAmount) / linesAmount) - RoundMoney(adjustment * before / linesAmount);
        }

        /// <summary>
        /// A positive ScontoImporto is a document discount; null, zero or negative gives 0 here.
        /// </summary>
        private decimal GetDocumentAllowanceTotalAmount(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (invoiceRow.IsScontoImportoNull() || invoiceRow.ScontoImporto <= 0)
                return 0;

            return Math.Abs(invoiceRow.ScontoImporto);
        }

        /// <summary>
        /// A negative ScontoImporto is a document charge and is returned as a positive amount;
        /// null, zero or positive gives 0.
        /// </summary>
        private decimal GetDocumentChargeTotalAmount(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (invoiceRow.IsScontoImportoNull() || invoiceRow.ScontoImporto >= 0)
                return 0;

            return Math.Abs(invoiceRow.ScontoImporto);
        }

        private decimal GetPayableAmount(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            bool creditNote)
        {
            return 0;
        }

        /// <summary>
        /// Uses ImportoTotaleDocumento when present, made positive for credit notes. Otherwise it
        /// recomputes the tax-inclusive total in the same way as CreateLegalMonetaryTotal, without
        /// rounding the sum.
        /// </summary>
        private decimal GetInvoiceTotalAmount(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            List<SpesometroDataSet.SpesometroBeniServiziDTERow> productRows,
            bool creditNote)
        {
            if (!invoiceRow.IsImportoTotaleDocumentoNull())
                return MonetaryValue(invoiceRow.ImportoTotaleDocumento, creditNote);

            decimal lineExtensionAmount = productRows.Sum(row => GetLineExtensionAmount(row, creditNote));
            decimal documentAllowanceAmount = GetDocumentAllowanceTotalAmount(invoiceRow);
            decimal documentChargeAmount = GetDocumentChargeTotalAmount(invoiceRow);
            decimal taxExclusiveAmount = lineExtensionAmount - documentAllowanceAmount + documentChargeAmount;
            decimal taxAmount = productRows
                .GroupBy(row => new
                {
                    Percent = row.IsAliquotaNull() ? 0 : row.Aliquota,
                    Natura = Optional(row.IsNaturaNull() ? null : row.Natura)
                })
                .Sum(group => CalculateTaxAmount(group.Sum(row => GetTaxableAmount(invoiceRow, productRows, row, creditNote)), group.Key.Percent));

            return taxExclusiveAmount + taxAmount;
        }

        /// <summary>
        /// Every tax category and party tax scheme uses the fixed scheme ID VAT.
        /// </summary>
        private XElement CreateTaxScheme()
        {
            return new XElement(CacNamespace + "TaxScheme",
                CbcElement("ID", "VAT"));
        }

        /// <summary>
        /// Child rows are matched by InvoiceId on every call and kept in the table's row order;
        /// GetTaxableAmount's shares follow that order.
        /// </summary>
        private List<SpesometroDataSet.SpesometroDatiIVADTERow> GetVatRows(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            return this.dataSet.SpesometroDatiIVADTE
                .Cast<SpesometroDataSet.SpesometroDatiIVADTERow>()
                .Where(row => row.InvoiceId == invoiceRow.InvoiceId)
                .ToList();
        }

        private List<SpesometroDataSet.SpesometroBeniServiziDTERow> GetProductRows(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            return this.dataSet.SpesometroBeniServiziDTE
                .Cast<SpesometroDataSet.SpesometroBeniServiziDTERow>()
                .Where(row => row.InvoiceId == invoiceRow.InvoiceId)
                .ToList();
        }

        /// <summary>
        /// Payment rows of this invoice, read only to build the PaymentTerms note text.
        /// </summary>
        private List<SpesometroDataSet.SpesometroDatiPagamentoDTERow> GetPaymentRows(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            return this.dataSet.SpesometroDatiPagamentoDTE
                .Cast<SpesometroDataSet.SpesometroDatiPagamentoDTERow>()
                .Where(row => row.InvoiceId == invoiceRow.InvoiceId)
                .ToList();
        }

        /// <summary>
        /// Called only under the Peppol profile. The customer's Notes are added unless they equal
        /// Causale exactly; the comparison is case-sensitive and untrimmed.
        /// </summary>
        private void AddDocumentNotes(
            XElement root,
            SpesometroDataSet.SpesometroCessionarioDTERow customerRow,
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (!invoiceRow.IsCausaleNull() && !string.IsNullOrWhiteSpace(invoiceRow.Causale))
                root.Add(CbcElement("Note", invoiceRow.Causale));

            if (!customerRow.IsNotesNull() && !string.IsNullOrWhiteSpace(customerRow.Notes) && (invoiceRow.IsCausaleNull() || customerRow.Notes != invoiceRow.Causale))
                root.Add(CbcElement("Note", customerRow.Notes));
        }

        /// <summary>
        /// The registration note is added only when a seller name or legal form exists, and the two
        /// fixed notes follow it in this order.
        /// </summary>
        private void AddFrenchLegalNotes(XElement root)
        {
            string registrationNote = CreateRegistrationNote();
            if (!string.IsNullOrWhiteSpace(registrationNote))
                root.Add(CbcElement("Note", registrationNote));

            root.Add(CbcElement("Note", PaymentDelayPenaltyNote));
            root.Add(CbcElement("Note", RecoveryCostsNote));
        }

        /// <summary>
        /// Joins the seller name and legal form with a space after a #REG# prefix, so name Alpha
        /// and legal form SAS give #REG#Alpha SAS. Returns null only when both are blank.
        /// </summary>
        private string CreateRegistrationNote()
        {
            string sellerName = Optional(GetSellerName());
            string legalForm = Optional(GetSellerCompanyLegalForm());

            string registrationDetails = string.Join(" ", new[] { sellerName, legalForm }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray());

            return string.IsNullOrWhiteSpace(registrationDetails)
                ? null
                : "#REG#" + registrationDetails;
        }

        /// <summary>
        /// Joins the non-blank line notes with semicolons and turns an empty join into null, so a
        /// row without notes gets no Note element.
        /// </summary>
        private string CreateLineNote(SpesometroDataSet.SpesometroBeniServiziDTERow productRow)
        {
            return FirstNonEmpty(
                string.Join("; ", CreateLineNotes(productRow).Where(note => !string.IsNullOrWhiteSpace(note)).ToArray()),
                null);
        }

        private IEnumerable<string> CreateLineNotes(SpesometroDataSet.SpesometroBeniServiziDTERow productRow)
        {
            // The article note needs both a type and a value; either one alone adds nothing.
            if (!productRow.IsCodiceArticoloTipoNull() && !productRow.IsCodiceArticoloValoreNull())
                yield return string.Format("Article {0}: {1}", productRow.CodiceArticoloTipo, productRow.CodiceArticoloValore);

            if (!productRow.IsRiferimentoTipoDataNull())
            {
                string referenceText = productRow.IsRiferimentoTestoNull() ? "" : productRow.RiferimentoTesto;
                // A null RiferimentoTesto becomes empty text, and the trim then leaves just the
                // type and a colon, such as X: for type X.
                yield return string.Format("{0}: {1}", productRow.RiferimentoTipoData, referenceText).Trim();
            }
        }

        /// <summary>
        /// Tries the VAT identifier, then the fiscal code, then the establishment code. Used for
        /// the file name and as the last fallback for the seller name.
        /// </summary>
        private string GetSellerIdentifier()
        {
            return FirstNonEmpty(GetSellerVatIdentifier(), GetSellerLegalIdentifier(), GetSellerEstablishmentIdentifier());
        }

        /// <summary>
        /// Prefixes IdCodice with IdPaese, or with IT when IdPaese is blank.
        /// </summary>
        private string GetSellerVatIdentifier()
        {
            return CreateVatIdentifier(
                sellerRow.IsIdPaeseNull() ? null : sellerRow.IdPaese,
                sellerRow.IsIdCodiceNull() ? null : sellerRow.IdCodice);
        }

        private string GetSellerLegalIdentifier()
        {
            return Optional(sellerRow.IsCodiceFiscaleNull() ? null : sellerRow.CodiceFiscale);
        }

        private string GetSellerEstablishmentIdentifier()
        {
            return GetEstablishmentIdentifier(sellerRow);
        }

        /// <summary>
        /// Read through GetRowString because CompanyLegalForm is looked up by name; a table without
        /// that column yields null instead of an error.
        /// </summary>
        private string GetSellerCompanyLegalForm()
        {
            return GetRowString(sellerRow, "CompanyLegalForm");
        }

        /// <summary>
        /// Uses the company name, else first and last name, else an identifier, so a seller with
        /// any identifier gets a name for the notes and the party.
        /// </summary>
        private string GetSellerName()
        {
            return FirstNonEmpty(
                sellerRow.IsDenominazioneNull() ? null : sellerRow.Denominazione,
                CombineName(
                    sellerRow.IsNomeNull() ? null : sellerRow.Nome,
                    sellerRow.IsCognomeNull() ? null : sellerRow.Cognome),
                GetSellerIdentifier());
        }

        private string GetCustomerIdentifier(SpesometroDataSet.SpesometroCessionarioDTERow customerRow)
        {
            return FirstNonEmpty(
                GetCustomerVatIdentifier(customerRow),
                GetCustomerLegalIdentifier(customerRow),
                GetCustomerEstablishmentIdentifier(customerRow));
        }

        private string GetCustomerVatIdentifier(SpesometroDataSet.SpesometroCessionarioDTERow customerRow)
        {
            // The customer's VAT country is IdPaese first and NazioneSede second, the reverse of
            // the order used for its endpoint scheme; CreateVatIdentifier defaults to IT when both
            // are blank.
            string countryCode = FirstNonEmpty(
                customerRow.IsIdPaeseNull() ? null : customerRow.IdPaese,
                customerRow.IsNazioneSedeNull() ? null : customerRow.NazioneSede);
            string code = customerRow.IsIdCodiceNull() ? null : customerRow.IdCodice;
            return CreateVatIdentifier(countryCode, code);
        }

        private string GetCustomerLegalIdentifier(SpesometroDataSet.SpesometroCessionarioDTERow customerRow)
        {
            return Optional(customerRow.IsCodiceFiscaleNull() ? null : customerRow.CodiceFiscale);
        }

        private string GetCustomerEstablishmentIdentifier(SpesometroDataSet.SpesometroCessionarioDTERow customerRow)
        {
            return GetEstablishmentIdentifier(customerRow);
        }

        /// <summary>
        /// Uses the invoice destination code when present, else the customer's fiscal code.
        /// </summary>
        private string GetCustomerEndpointIdentifier(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            string legalIdentifier)
        {
            return FirstNonEmpty(
                GetInvoiceDestinationCode(invoiceRow),
                legalIdentifier);
        }

        /// <summary>
        /// Returns null when there is no endpoint. When the endpoint is the destination code, the
        /// destination-code scheme 0225 applies. Otherwise, as when the endpoint fell back to the
        /// fiscal code, GetEndpointSchemeId classifies the value by its shape and by the
        /// NazioneSede or IdPaese country.
        /// </summary>
        private string GetCustomerEndpointSchemeId(
            SpesometroDataSet.SpesometroCessionarioDTERow customerRow,
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            string endpointIdentifier)
        {
            if (string.IsNullOrWhiteSpace(endpointIdentifier))
                return null;

            string countryCode = FirstNonEmpty(
                customerRow.IsNazioneSedeNull() ? null : customerRow.NazioneSede,
                customerRow.IsIdPaeseNull() ? null : customerRow.IdPaese);
            string invoiceDestinationCode = GetInvoiceDestinationCode(invoiceRow);

            // The comparison ignores case, although both values are already trimmed and the
            // destination code is uppercased.
            return string.Equals(endpointIdentifier, invoiceDestinationCode, StringComparison.OrdinalIgnoreCase)
                ? GetEndpointSchemeId(endpointIdentifier, countryCode, true)
                : GetEndpointSchemeId(endpointIdentifier, countryCode, false);
        }

        /// <summary>
        /// Reads the DestinationCode column by name, so a table without it gives null.
        /// </summary>
        private static string GetInvoiceDestinationCode(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            string invoiceDestinationCode = GetInvoiceString(invoiceRow, "DestinationCode");
            if (string.IsNullOrWhiteSpace(invoiceDestinationCode))
                return null;

            string normalized = invoiceDestinationCode.Trim().ToUpperInvariant();
            // These three values are treated like a missing code, so the endpoint falls back to
            // the fiscal code.
            if (normalized == "XXXXXXX" || normalized == "0000000" || normalized == "000000")
                return null;

            return normalized;
        }

        private string GetCustomerName(SpesometroDataSet.SpesometroCessionarioDTERow customerRow)
        {
            return FirstNonEmpty(
                customerRow.IsDenominazioneNull() ? null : customerRow.Denominazione,
                CombineName(
                    customerRow.IsNomeNull() ? null : customerRow.Nome,
                    customerRow.IsCognomeNull() ? null : customerRow.Cognome),
                GetCustomerIdentifier(customerRow));
        }

        /// <summary>
        /// Trims the code and ignores a blank code or a lone hyphen. The country is uppercased,
        /// defaulting to IT, and added unless the code already starts with it, case-insensitively:
        /// (fr, 123) gives FR123, and (IT, it123) keeps it123.
        /// </summary>
        private static string CreateVatIdentifier(string countryCode, string code)
        {
            code = Optional(code);
            if (string.IsNullOrWhiteSpace(code) || code == "-")
                return null;

            countryCode = NormalizeCountryCode(countryCode);
            if (!string.IsNullOrWhiteSpace(countryCode) &&
                code.StartsWith(countryCode, StringComparison.OrdinalIgnoreCase))
                return code;

            return countryCode + code;
        }

        /// <summary>
        /// Works on any DataRow, so it serves seller, customer and invoice rows alike; the value is
        /// cleaned by NormalizeIdentifierValue.
        /// </summary>
        private static string GetEstablishmentIdentifier(DataRow row)
        {
            return NormalizeIdentifierValue(GetRowString(row, "EstablishmentFiscalCode"));
        }

        /// <summary>
        /// Uses the invoice's BuyerReference column, then the profile value, then NA.
        /// </summary>
        private string GetBuyerReference(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            return FirstNonEmpty(
                GetInvoiceString(invoiceRow, "BuyerReference"),
                profileConfiguration.BuyerReference,
                DefaultBuyerReference);
        }

        private static string GetInvoiceString(
            SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow,
            string columnName)
        {
            return GetRowString(invoiceRow, columnName);
        }

        /// <summary>
        /// Returns null for a null row, a row with no table, a missing column or a DBNull.
        /// Otherwise it returns the text in invariant culture, trimmed, with blank turned into
        /// null. This lets the exporter read optional columns by name without typed accessors.
        /// </summary>
        private static string GetRowString(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
                return null;

            return Optional(Convert.ToString(row[columnName], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Picks a schemeID in a fixed order: 0225 for a destination-code header; 0009 for fourteen
        /// digits; 0002 for nine digits; 9957 for thirteen characters starting with FR; 0009 for
        /// any other value when the country is FR; otherwise null, which writes no schemeID.
        /// </summary>
        private static string GetEndpointSchemeId(
            string identifier,
            string countryCode,
            bool isDestinationCodeHeader)
        {
            if (isDestinationCodeHeader)
                return "0225";

            string siretSchemeId = GetIdentifierSchemeId(identifier);
            if (!string.IsNullOrWhiteSpace(siretSchemeId))
                return siretSchemeId;

            // Separators are removed before the remaining checks, so 123 456 789 counts as nine
            // digits.
            identifier = NormalizeIdentifierValue(identifier);
            if (IsSiren(identifier))
                return "0002";

            if (IsFrenchVatIdentifier(identifier))
                return "9957";

            return IsFrenchCountryCode(countryCode) ? "0009" : null;
        }

        private static string GetIdentifierSchemeId(string identifier)
        {
            return IsSiret(identifier) ? "0009" : null;
        }

        /// <summary>
        /// Removes spaces, hyphens, dots and slashes first, so 123-456-789-00012 counts as fourteen
        /// digits.
        /// </summary>
        private static bool IsSiret(string identifier)
        {
            identifier = NormalizeIdentifierValue(identifier);
            return identifier != null && identifier.Length == 14 && identifier.All(char.IsDigit);
        }

        private static bool IsSiren(string identifier)
        {
            identifier = NormalizeIdentifierValue(identifier);
            return identifier != null && identifier.Length == 9 && identifier.All(char.IsDigit);
        }

        /// <summary>
        /// Only the length and the FR prefix are checked, not the characters after the prefix.
        /// </summary>
        private static bool IsFrenchVatIdentifier(string identifier)
        {
            identifier = NormalizeIdentifierValue(identifier);
            return identifier != null && identifier.Length == 13 && identifier.StartsWith("FR", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFrenchCountryCode(string countryCode)
        {
            return string.Equals(NormalizeCountryCode(countryCode), "FR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the exact TipoDocumento TD04 makes a credit note; the comparison is case-sensitive
        /// and untrimmed.
        /// </summary>
        private static bool IsCreditNote(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            return !invoiceRow.IsTipoDocumentoNull() && invoiceRow.TipoDocumento == "TD04";
        }

        /// <summary>
        /// TD05 gives 383, TD02 and TD03 give 386, and every other value, including TD24, TD25 and
        /// null, gives 380.
        /// </summary>
        private static string MapInvoiceTypeCode(string tipoDocumento)
        {
            switch (tipoDocumento)
            {
                case "TD05":
                    return "383";
                case "TD02":
                case "TD03":
                    return "386";
                case "TD24":
                case "TD25":
                    return "380";
                default:
                    return "380";
            }
        }

        private static string MapTaxCategoryId(decimal percent, string natura)
        {
            // Any positive rate is S, whatever the natura.
            if (percent > 0) return "S";

            // For a zero or negative rate, the trimmed natura picks O, G, E or AE, and a blank or
            // unlisted natura gives Z.
            switch (Optional(natura))
            {
                case "N1":
                case "N2":
                case "N2.1":
                case "N2.2":
                    return "O";
                case "N3":
                case "N3.1":
                case "N3.2":
                case "N3.3":
                case "N3.4":
                case "N3.5":
                case "N3.6":
                    return "G";
                case "N4":
                    return "E";
                case "N6":
                case "N6.1":
                case "N6.2":
                case "N6.3":
                case "N6.4":
                case "N6.5":
                case "N6.6":
                case "N6.7":
                case "N6.8":
                case "N6.9":
                    return "AE";
                default:
                    return "Z";
            }
        }

        /// <summary>
        /// The currency is trimmed and uppercased but not checked against any list; blank gives
        /// EUR.
        /// </summary>
        private static string GetCurrency(SpesometroDataSet.SpesometroBodyFatturaDTERow invoiceRow)
        {
            if (invoiceRow.IsDivisaNull() || string.IsNullOrWhiteSpace(invoiceRow.Divisa))
                return DefaultCurrency;

            return invoiceRow.Divisa.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Maps common unit spellings after trimming and uppercasing: KG to KGM, L or LT to LTR, M
        /// or MT to MTR, H or HR to HUR, the pair spellings to PR and the piece spellings to C62.
        /// Any other text is passed through uppercased.
        /// </summary>
        private static string GetUnitCode(SpesometroDataSet.SpesometroBeniServiziDTERow productRow)
        {
            if (productRow.IsUnitaMisuraNull() || string.IsNullOrWhiteSpace(productRow.UnitaMisura))
                return DefaultUnitCode;

            switch (productRow.UnitaMisura.Trim().ToUpperInvariant())
            {
                case "PAIA":
                case "PAIR":
                case "PA":
                case "PR":
                    return "PR";
                case "PZ":
                case "PC":
                case "PCS":
                case "NR":
                    return DefaultUnitCode;
                case "KG":
                    return "KGM";
                case "L":
                case "LT":
                    return "LTR";
                case "M":
                case "MT":
                    return "MTR";
                case "H":
                case "HR":
                    return "HUR";
                default:
                    return productRow.UnitaMisura.Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// A blank schemeId adds no attribute, and a null value gives an empty element.
        /// </summary>
        private static XElement CbcElement(string name, string value, string schemeId = null)
        {
            XElement element = new XElement(CbcNamespace + name, value);
            if (!string.IsNullOrWhiteSpace(schemeId))
                element.Add(new XAttribute("schemeID", schemeId));
            return element;
        }

        /// <summary>
        /// Same output as CbcElement called with a scheme; both skip the attribute when the scheme
        /// is blank.
        /// </summary>
        private static XElement CbcIdentifierElement(string name, string value, string schemeId)
        {
            XElement element = CbcElement(name, value);
            if (!string.IsNullOrWhiteSpace(schemeId))
                element.Add(new XAttribute("schemeID", schemeId));
            return element;
        }

        /// <summary>
        /// Every amount is rounded to two decimals, away from zero, and written with a dot: 2.345
        /// gives 2.35.
        /// </summary>
        private static XElement CbcAmountElement(string name, decimal value, string currency)
        {
            return new XElement(CbcNamespace + name,
                new XAttribute("currencyID", currency),
                FormatMoney(value));
        }

        /// <summary>
        /// Only unit prices follow the four-decimal switch; all other amounts stay at two decimals.
        /// </summary>
        private XElement CbcPriceAmountElement(string name, decimal value, string currency)
        {
            return new XElement(CbcNamespace + name,
                new XAttribute("currencyID", currency),
                profileConfiguration.UseFourDecimalLineFormatting ? FormatFourDecimal(value) : FormatMoney(value));
        }

        /// <summary>
        /// Skips blank values and trims the rest, so optional address and name parts never produce
        /// empty elements.
        /// </summary>
        private static void AddTextElement(XElement parent, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                parent.Add(CbcElement(name, value.Trim()));
        }

        /// <summary>
        /// For credit notes a row stored as negative or positive exports the same; invoices keep
        /// the sign.
        /// </summary>
        private static decimal MonetaryValue(decimal value, bool creditNote)
        {
            return creditNote ? Math.Abs(value) : value;
        }

        /// <summary>
        /// Tax is rounded half away from zero: 0.50 at rate 25 gives 0.125, which becomes 0.13.
        /// </summary>
        private static decimal CalculateTaxAmount(decimal taxableAmount, decimal percent)
        {
            return RoundMoney(taxableAmount * percent / 100m);
        }

        private static decimal RoundMoney(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private static string FormatMoney(decimal value)
        {
            return RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to six decimals with trailing zeros dropped: 1.50 gives 1.5.
        /// </summary>
        private static string FormatQuantity(decimal value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private string FormatLineQuantity(decimal value)
        {
            return profileConfiguration.UseFourDecimalLineFormatting ? FormatFourDecimal(value) : FormatQuantity(value);
        }

        private static string FormatFourDecimal(decimal value)
        {
            return value.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to two decimals: 22.00 gives 22 and 5.5 gives 5.5.
        /// </summary>
        private static string FormatPercent(decimal value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string FormatPercentage(decimal value)
        {
            // Up to six decimals, used for the allowance MultiplierFactorNumeric.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the exact yyyy-MM-dd form first, then any form that the invariant culture accepts.
        /// </summary>
        private static bool TryParseDate(string value, out DateTime date)
        {
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return true;

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Blank becomes IT; anything else is trimmed and uppercased without checking that it is a
        /// real code.
        /// </summary>
        private static string NormalizeCountryCode(string countryCode)
        {
            countryCode = Optional(countryCode);
            if (string.IsNullOrWhiteSpace(countryCode))
                return "IT";

            return countryCode.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Turns blank into null and trims the rest, so later null checks also cover whitespace.
        /// </summary>
        private static string Optional(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Trims, strips spaces, hyphens, dots and slashes, and uppercases: fr 123.456/78-9 becomes
        /// FR123456789. Blank gives null.
        /// </summary>
        private static string NormalizeIdentifierValue(string value)
        {
            value = Optional(value);
            if (value == null) return null;
            return value.Replace(" ", "").Replace("-", "").Replace(".", "").Replace("/", "").ToUpperInvariant();
        }

        /// <summary>
        /// Returns the first argument that is not blank, trimmed, or null when all are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Joins the trimmed name parts with a space and returns null when both are blank.
        /// </summary>
        private static string CombineName(string firstName, string lastName)
        {
            return FirstNonEmpty(string.Join(" ", new[] { Optional(firstName), Optional(lastName) }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray()));
        }

        /// <summary>
        /// Throws with the field name in the message when the value is blank, and returns it
        /// trimmed otherwise.
        /// </summary>
        private static string Required(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new Exception(string.Format("Cannot create PDP UBL XML: missing required {0}.", fieldName));

            return value.Trim();
        }

        /// <summary>
        /// Blank input becomes PDPUBL before the replacement, so the result is never empty.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            value = FirstNonEmpty(value, "PDPUBL");
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value)
                builder.Append(invalid.Contains(character) ? '_' : character);
            return builder.ToString();
        }

        /// <summary>
        /// Immutable set of identifiers and switches. Instances come only from Create, the sole
        /// caller of the private constructor.
        /// </summary>
        private sealed class UblProfileConfiguration
        {
            private UblProfileConfiguration(
                string ublVersionId,
                string customizationId,
                string profileId,
                string buyerReference,
                bool includeDocumentNotes,
                bool includePaymentTerms,
                bool includeDespatchDocumentReferences,
                bool includePartyName,
                bool includeSupplierPartyIdentification,
                bool includeDetailedPostalAddress,
                bool includeAllowanceBaseAndPercentage,
                bool includePriceBaseQuantity,
                bool includeItemIdentification,
                bool useFourDecimalLineFormatting)
            {
                UblVersionId = ublVersionId;
                CustomizationId = customizationId;
                ProfileId = profileId;
                BuyerReference = buyerReference;
                IncludeDocumentNotes = includeDocumentNotes;
                IncludePaymentTerms = includePaymentTerms;
                IncludeDespatchDocumentReferences = includeDespatchDocumentReferences;
                IncludePartyName = includePartyName;
                IncludeSupplierPartyIdentification = includeSupplierPartyIdentification;
                IncludeDetailedPostalAddress = includeDetailedPostalAddress;
                IncludeAllowanceBaseAndPercentage = includeAllowanceBaseAndPercentage;
                IncludePriceBaseQuantity = includePriceBaseQuantity;
                IncludeItemIdentification = includeItemIdentification;
                UseFourDecimalLineFormatting = useFourDecimalLineFormatting;
            }

            public string UblVersionId { get; private set; }
            public string CustomizationId { get; private set; }
            public string ProfileId { get; private set; }
            /// <summary>
            /// The middle step of GetBuyerReference, used when the invoice has no BuyerReference
            /// column value.
            /// </summary>
            public string BuyerReference { get; private set; }
            public bool IncludeDocumentNotes { get; private set; }
            public bool IncludePaymentTerms { get; private set; }
            public bool IncludeDespatchDocumentReferences { get; private set; }
            public bool IncludePartyName { get; private set; }
            public bool IncludeSupplierPartyIdentification { get; private set; }
            public bool IncludeDetailedPostalAddress { get; private set; }
            public bool IncludeAllowanceBaseAndPercentage { get; private set; }
            public bool IncludePriceBaseQuantity { get; private set; }
            public bool IncludeItemIdentification { get; private set; }
            public bool UseFourDecimalLineFormatting { get; private set; }

            /// <summary>
            /// Flux2UblEn16931Fr gets the EN 16931 customisation with ProfileID M2. Every other
            /// value, including PeppolBisBillingV3, gets the Peppol billing 3.0 customisation and
            /// profile identifiers.
            /// </summary>
            public static UblProfileConfiguration Create(UblExportProfile profile)
            {
                switch (profile)
                {
                    // Each of the ten flags here is the opposite of the default's: despatch
                    // references, price base quantity, item identification and four-decimal
                    // formatting are on, and notes, payment terms, party names, supplier
                    // identification, detailed addresses and allowance percentages are off.
                    case UblExportProfile.Flux2UblEn16931Fr:
                        return new UblProfileConfiguration(
                            null,
                            "urn:cen.eu:en16931:2017",
                            "M2",
                            DefaultBuyerReference,
                            includeDocumentNotes: false,
                            includePaymentTerms: false,
                            includeDespatchDocumentReferences: true,
                            includePartyName: false,
                            includeSupplierPartyIdentification: false,
                            includeDetailedPostalAddress: false,
                            includeAllowanceBaseAndPercentage: false,
                            includePriceBaseQuantity: true,
                            includeItemIdentification: true,
                            useFourDecimalLineFormatting: true);

                    default:
                        return new UblProfileConfiguration(
                            null,
                            "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0",
                            "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0",
                            DefaultBuyerReference,
                            includeDocumentNotes: true,
                            includePaymentTerms: true,
                            includeDespatchDocumentReferences: false,
                            includePartyName: true,
                            includeSupplierPartyIdentification: true,
                            includeDetailedPostalAddress: true,
                            includeAllowanceBaseAndPercentage: true,
                            includePriceBaseQuantity: false,
                            includeItemIdentification: false,
                            useFourDecimalLineFormatting: false);
                }
            }
        }
    }
}
