/*
 * Tests for the UBL export: each test reads the sample invoices into a typed DataSet, changes rows
 * where it needs to, and either runs Program.Main against files or calls PdpUblInvoiceExporter
 * directly to check single documents. Load returns a fresh DataSet on every call, so edits made in
 * one test never reach another. Export finds an invoice and its customer by id, asks the exporter
 * for the XML bytes and parses them, and Value then picks out element text by UBL namespace.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ElectronicInvoice;
using ElectronicInvoice.DataSources;
using Xunit;

public class ExportTests
{
    /// <summary>
    /// The sample is reached by climbing five folders from the test output directory, so the path
    /// only holds while the build output keeps that depth.
    /// </summary>
    static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "../../../../../001_ElectronicInvoice/sample/invoices.xml");
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    static SpesometroDataSet Load()
    {
        var dataSet = new SpesometroDataSet();
        // IgnoreSchema loads the data into the typed DataSet's own tables and ignores any schema
        // inside the file.
        dataSet.ReadXml(Sample, XmlReadMode.IgnoreSchema);
        return dataSet;
    }

    static XDocument Export(SpesometroDataSet dataSet, int invoiceId, UblExportProfile profile = UblExportProfile.PeppolBisBillingV3)
    {
        // First throws when the id is missing from the sample, so a wrong id fails the test
        // instead of exporting nothing.
        var invoice = dataSet.SpesometroBodyFatturaDTE.First(row => row.InvoiceId == invoiceId);
        var customer = dataSet.SpesometroCessionarioDTE.First(row => row.CustomerId == invoice.CustomerId);
        return XDocument.Parse(Encoding.UTF8.GetString(new PdpUblInvoiceExporter(dataSet, profile).CreateXml(customer, invoice)));
    }

    /// <summary>
    /// Only the first match is read, and a missing element throws, which is why the tests check for
    /// absent elements with Assert.Empty.
    /// </summary>
    static string Value(XContainer document, XName name) => document.Descendants(name).First().Value;

    [Fact]
    public void StartWritesOneFilePerDocumentInTheProfileFolder()
    {
        // A new folder under the temp path keeps files from earlier runs out of the counts.
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Assert.Equal(0, Program.Main(new[] { Sample, output }));
        // The second run uses a different profile and so writes into its own folder, which lets
        // the two counts below be checked separately.
        Assert.Equal(0, Program.Main(new[] { Sample, output, "Flux2" }));

        var peppol = Directory.GetFiles(Path.Combine(output, "French PDP UBL")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        // Names follow seller id, progressive number, document kind and document number, with the
        // slash in 2026/101 written as 2026_101.
        Assert.Equal(new[] { "FR12345678901_0001_Invoice_2026_101.xml", "FR12345678901_0002_Invoice_2026_102.xml", "FR12345678901_0003_CreditNote_2026_NC1.xml" }, peppol);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(output, "French Flux 2 UBL EN16931 FR")).Length);
        Assert.Equal("CreditNote", XDocument.Load(Path.Combine(output, "French PDP UBL", peppol[2])).Root.Name.LocalName);
    }

    [Fact]
    public void StartReportsErrorsOnOneLineAndFails()
    {
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // XRechnung is not a known profile, so Main returns 1 before any file is checked.
        Assert.Equal(1, Program.Main(new[] { Sample, output, "XRechnung" }));

        var dataSet = Load();
        // Deleted rows are left out by WriteXml, so the saved copy has invoice 2 without any
        // lines, and exporting it makes Main fail.
        dataSet.SpesometroBeniServiziDTE.Rows.Cast<DataRow>().Where(r => (int)r["InvoiceId"] == 2).ToList().ForEach(r => r.Delete());
        string noLines = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        dataSet.WriteXml(noLines);
        Assert.Equal(1, Program.Main(new[] { noLines, output }));

        // A second, empty seller row makes the constructor throw, and the message carries the row
        // count of 2.
        dataSet.SpesometroRecordCedentePrestatoreDTE.Rows.Add(dataSet.SpesometroRecordCedentePrestatoreDTE.NewRow());
        var error = Assert.Throws<Exception>(() => new PdpUblInvoiceExporter(dataSet));
        Assert.Equal("Invalid RecordCedentePrestatoreDTE. Row count:2", error.Message);
    }

    [Fact]
    public void ProfileSettingIsParsedLooselyAndRejectedWhenUnknown()
    {
        // Surrounding spaces, dashes and underscores do not stop a match, an empty value gives the
        // Peppol profile, and the error message keeps the raw value with its spaces.
        Assert.Equal(UblExportProfile.PeppolBisBillingV3, UblExportProfiles.Parse(" peppol-bis_3 "));
        Assert.Equal(UblExportProfile.PeppolBisBillingV3, UblExportProfiles.Parse(""));
        Assert.Equal(UblExportProfile.Flux2UblEn16931Fr, UblExportProfiles.Parse("en16931-fr"));
        Assert.Equal("Invalid FrenchUblProfile setting value:  xx ", Assert.Throws<Exception>(() => UblExportProfiles.Parse(" xx ")).Message);
    }

    [Fact]
    public void PeppolAndFlux2WriteDifferentParts()
    {
        var peppol = Export(Load(), 1);
        var flux = Export(Load(), 1, UblExportProfile.Flux2UblEn16931Fr);

        // The same invoice 1 differs by profile: its price of 40 is written as 40.0000 under Flux
        // 2 but as 40.00 under Peppol, and only Flux 2 carries the despatch reference.
        Assert.Equal("M2", Value(flux, Cbc + "ProfileID"));
        Assert.Empty(flux.Descendants(Cac + "PartyName"));
        Assert.Equal("BL-5501", Value(flux, Cac + "DespatchDocumentReference"));
        Assert.Equal("40.0000", Value(flux, Cbc + "PriceAmount"));
        Assert.Equal("4006381333931", Value(flux, Cac + "SellersItemIdentification"));
        Assert.Empty(flux.Descendants(Cbc + "MultiplierFactorNumeric"));

        Assert.Empty(peppol.Descendants(Cac + "DespatchDocumentReference"));
        Assert.Equal("40.00", Value(peppol, Cbc + "PriceAmount"));
        Assert.Contains("Livraison au quai 3", peppol.Root.Elements(Cbc + "Note").Select(n => n.Value));
    }

    [Fact]
    public void MissingCausaleAndDocumentTypeFallBack()
    {
        var dataSet = Load();
        var invoice = dataSet.SpesometroBodyFatturaDTE.First(r => r.InvoiceId == 1);
        // With both fields null, the type code falls back to 380, and the delivery note is still
        // written, so that note does not depend on Causale.
        invoice["Causale"] = DBNull.Value;
        invoice["TipoDocumento"] = DBNull.Value;
        var document = Export(dataSet, 1);
        Assert.Equal("380", Value(document, Cbc + "InvoiceTypeCode"));
        Assert.Contains("Livraison au quai 3", document.Root.Elements(Cbc + "Note").Select(n => n.Value));
    }

    [Fact]
    public void CreditNoteHasItsOwnShapeAndPositiveAmounts()
    {
        // Invoice 3 becomes a CreditNote document whose amounts are positive: one unit at 40.00
        // with 8.80 tax, which is 22% of 40.
        var note = Export(Load(), 3);
        XNamespace creditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
        Assert.Equal(creditNote + "CreditNote", note.Root.Name);
        Assert.Equal("381", Value(note, Cbc + "CreditNoteTypeCode"));
        Assert.Empty(note.Descendants(Cbc + "DueDate"));
        Assert.DoesNotContain(note.Root.Elements(Cbc + "Note"), n => n.Value.StartsWith("#PMD#"));
        var reference = note.Descendants(Cac + "InvoiceDocumentReference").Single();
        Assert.Equal("2026/101", Value(reference, Cbc + "ID"));
        Assert.Equal("1", Value(note, Cbc + "CreditedQuantity"));
        Assert.Equal("40.00", Value(note.Descendants(Cac + "CreditNoteLine").Single(), Cbc + "LineExtensionAmount"));
        Assert.Equal("8.80", Value(note, Cbc + "TaxAmount"));
    }

    [Fact]
    public void TaxIsRoundedOncePerRateAndNatura()
    {
        var dataSet = Load();
        foreach (var line in dataSet.SpesometroBeniServiziDTE.Where(r => r.InvoiceId == 2))
        {
            // Invoice 2 ends up with two lines of 1.025 at 10%. Rounding once per group gives a
            // taxable amount of 2.05 and tax of 0.205, written as 0.21, whereas rounding each line
            // first would give 1.03 + 1.03 = 2.06 and 0.10 + 0.10 = 0.20.
            line["PrezzoTotale"] = 1.025m;
            line["Aliquota"] = 10m;
        }
        var copy = dataSet.SpesometroBeniServiziDTE.NewRow();
        copy.ItemArray = dataSet.SpesometroBeniServiziDTE.First(r => r.InvoiceId == 2).ItemArray;
        copy["NumeroLinea"] = 2;
        dataSet.SpesometroBeniServiziDTE.Rows.Add(copy);

        var document = Export(dataSet, 2);
        var subtotal = document.Descendants(Cac + "TaxSubtotal").Single();
        Assert.Equal("2.05", Value(subtotal, Cbc + "TaxableAmount"));
        Assert.Equal("0.21", Value(subtotal, Cbc + "TaxAmount"));

        var sample = Export(Load(), 1);
        // The sample invoice 1 has two standard-rate groups and one exempt group, totalling 18.55
        // tax, and the exempt group carries its reason.
        Assert.Equal(new[] { "S", "S", "E" }, sample.Descendants(Cac + "TaxSubtotal").Select(s => Value(s, Cbc + "ID")));
        Assert.Equal("18.55", Value(sample.Descendants(Cac + "TaxTotal").Single(), Cbc + "TaxAmount"));
        Assert.Equal("Esente art. 10", Value(sample, Cbc + "TaxExemptionReason"));
    }

    [Fact]
    public void DocumentDiscountSignChoosesAllowanceOrCharge()
    {
        var allowance = Export(Load(), 1);
        // A positive ScontoImporto is an allowance: the lines total 102.05 and the 5 discount
        // brings this to 97.05, while the prepaid 115.60 equals 97.05 plus the 18.55 tax.
        Assert.Equal("false", Value(allowance.Root.Element(Cac + "AllowanceCharge"), Cbc + "ChargeIndicator"));
        Assert.Equal("97.05", Value(allowance, Cbc + "TaxExclusiveAmount"));
        // The discount is shared among the tax groups, so their taxable amounts add up to it.
        Assert.Equal(new[] { "76.08", "18.12", "2.85" }, allowance.Descendants(Cac + "TaxSubtotal").Select(s => Value(s, Cbc + "TaxableAmount")));
        Assert.Equal("115.60", Value(allowance, Cbc + "PrepaidAmount"));
        Assert.Empty(allowance.Descendants(Cbc + "PayableRoundingAmount"));

        var dataSet = Load();
        // A negative discount of −5 turns into a charge of 5.00, so the total without tax becomes
        // 102.05 + 5 = 107.05.
        dataSet.SpesometroBodyFatturaDTE.First(r => r.InvoiceId == 1)["ScontoImporto"] = -5m;
        var charge = Export(dataSet, 1);
        Assert.Equal("true", Value(charge.Root.Element(Cac + "AllowanceCharge"), Cbc + "ChargeIndicator"));
        Assert.Equal("5.00", Value(charge, Cbc + "ChargeTotalAmount"));
        Assert.Empty(charge.Descendants(Cbc + "AllowanceTotalAmount"));
        Assert.Equal("107.05", Value(charge, Cbc + "TaxExclusiveAmount"));

        // A declared document total wins over the recomputed one; the difference becomes rounding.
        dataSet.SpesometroBodyFatturaDTE.First(r => r.InvoiceId == 1)["ImportoTotaleDocumento"] = 127.50m;
        // With the charge, the recomputed total is 127.51, so the declared 127.50 leaves a
        // rounding amount of −0.01.
        var declared = Export(dataSet, 1);
        Assert.Equal("127.50", Value(declared, Cbc + "PrepaidAmount"));
        Assert.Equal("-0.01", Value(declared, Cbc + "PayableRoundingAmount"));
    }

    [Fact]
    public void EndpointAndSchemeFollowTheIdentifiers()
    {
        var document = Export(Load(), 1);
        var supplier = document.Descendants(Cac + "AccountingSupplierParty").Single().Descendants(Cbc + "EndpointID").Single();
        var customer = document.Descendants(Cac + "AccountingCustomerParty").Single().Descendants(Cbc + "EndpointID").Single();
        // The customer's endpoint and scheme depend on DestinationCode: the sample value gives
        // 0225, while 0000000 switches to the other identifier under 0002, and the Italian
        // customer of invoice 2 keeps 0225 with its fiscal code.
        Assert.Equal(("12345678900012", "0009"), (supplier.Value, (string)supplier.Attribute("schemeID")));
        Assert.Equal(("12345678900012", "0225"), (customer.Value, (string)customer.Attribute("schemeID")));

        var dataSet = Load();
        dataSet.SpesometroBodyFatturaDTE.First(r => r.InvoiceId == 1)["DestinationCode"] = "0000000";
        customer = Export(dataSet, 1).Descendants(Cac + "AccountingCustomerParty").Single().Descendants(Cbc + "EndpointID").Single();
        Assert.Equal(("987654321", "0002"), (customer.Value, (string)customer.Attribute("schemeID")));

        var italian = Export(Load(), 2).Descendants(Cac + "AccountingCustomerParty").Single().Descendants(Cbc + "EndpointID").Single();
        Assert.Equal(("RSSMRA80A01H501U", "0225"), (italian.Value, (string)italian.Attribute("schemeID")));
    }

    [Fact]
    public void FileNameUsesSellerProgressiveKindAndSafeNumber()
    {
        var dataSet = Load();
        var exporter = new PdpUblInvoiceExporter(dataSet);
        var invoice = dataSet.SpesometroBodyFatturaDTE.First(r => r.InvoiceId == 3);
        // The progressive number comes from the caller, not from the invoice.
        Assert.Equal("FR12345678901_0007_CreditNote_2026_NC1.xml", exporter.CreateFileName(invoice, "0007"));

        var seller = dataSet.SpesometroRecordCedentePrestatoreDTE.Rows[0];
        seller["IdCodice"] = DBNull.Value;
        seller["CodiceFiscale"] = DBNull.Value;
        seller["EstablishmentFiscalCode"] = DBNull.Value;
        invoice["Numero"] = "12/A";
        // Without any seller identifier, the prefix falls back to PDPUBL, and the slash in 12/A
        // becomes an underscore.
        Assert.Equal("PDPUBL_0001_CreditNote_12_A.xml", new PdpUblInvoiceExporter(dataSet).CreateFileName(invoice, "0001"));
    }
}
