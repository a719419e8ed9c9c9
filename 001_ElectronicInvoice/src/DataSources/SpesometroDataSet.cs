/*
 * Defines the typed in-memory schema the export reads. The constructor builds eight tables, and
 * each is a TypedTable whose rows come out as a matching row class with typed getters. Column
 * lists come from the Text, Int and Dec helpers, and Party supplies the twelve identity and
 * address string columns that the seller and customer tables share. Tables are linked only by
 * plain int columns (CustomerId, InvoiceId, CurrentInvoiceId). No DataRelation or constraint is
 * declared, so callers do the lookups across tables. Getters cast the stored value directly, so a
 * null column must be checked with its IsXNull method before it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElectronicInvoice.DataSources
{
    /// <summary>
    /// Typed DataSet of the invoices to export: one seller, its customers, the invoice headers and
    /// the lines, VAT summaries, payments, referenced invoices and delivery notes of each invoice.
    /// Invoices point at their customer through CustomerId.
    /// </summary>
    internal class SpesometroDataSet : DataSet
    {
        public SpesometroDataSet()
        {
            // WriteXml uses this name as the root element when the set is written back out.
            DataSetName = "SpesometroDataSet";
            // Table names must equal the XML element names of the input. ReadXml with IgnoreSchema
            // loads only the data that fits these existing tables and columns and discards the
            // rest. The seller table has the twelve party columns plus two extra strings, fourteen
            // in all.
            Tables.Add(SpesometroRecordCedentePrestatoreDTE = new TypedTable<SpesometroRecordCedentePrestatoreDTERow>("SpesometroRecordCedentePrestatoreDTE", b => new SpesometroRecordCedentePrestatoreDTERow(b),
                Party("EstablishmentFiscalCode", "CompanyLegalForm")));
            // Customer rows get the twelve party columns, two extra strings and the CustomerId key
            // that invoice headers point at. Append puts that key after the strings, so it is the
            // fifteenth column.
            Tables.Add(SpesometroCessionarioDTE = new TypedTable<SpesometroCessionarioDTERow>("SpesometroCessionarioDTE", b => new SpesometroCessionarioDTERow(b),
                Party("EstablishmentFiscalCode", "Notes").Append(Int("CustomerId")).ToArray()));
            // Invoice header keyed by InvoiceId, which the line, VAT, payment and delivery-note
            // tables repeat to point back at it. Data is kept as text in whatever format the input
            // carries. Only the first nine columns have typed getters. OrderNumber,
            // DestinationCode, BuyerReference and EstablishmentFiscalCode are read through the row
            // indexer.
            Tables.Add(SpesometroBodyFatturaDTE = new TypedTable<SpesometroBodyFatturaDTERow>("SpesometroBodyFatturaDTE", b => new SpesometroBodyFatturaDTERow(b),
                Int("InvoiceId"), Int("CustomerId"), Text("TipoDocumento"), Text("Divisa"), Text("Data"), Text("Numero"), Dec("ImportoTotaleDocumento"),
                Dec("ScontoImporto"), Text("Causale"), Text("OrderNumber"), Text("DestinationCode"), Text("BuyerReference"), Text("EstablishmentFiscalCode")));
            // One row per invoice line. NumeroLinea is stored as given, and the table imposes no
            // order on the rows.
            Tables.Add(SpesometroBeniServiziDTE = new TypedTable<SpesometroBeniServiziDTERow>("SpesometroBeniServiziDTE", b => new SpesometroBeniServiziDTERow(b),
                Int("InvoiceId"), Int("NumeroLinea"), Text("CodiceArticoloTipo"), Text("CodiceArticoloValore"), Text("Descrizione"), Dec("Quantita"),
                Text("UnitaMisura"), Dec("PrezzoUnitario"), Dec("ScontoImporto"), Dec("PrezzoTotale"), Dec("Aliquota"), Text("Natura"),
                Text("RiferimentoTipoData"), Text("RiferimentoTesto")));
            Tables.Add(SpesometroDatiIVADTE = new TypedTable<SpesometroDatiIVADTERow>("SpesometroDatiIVADTE", b => new SpesometroDatiIVADTERow(b),
                Int("InvoiceId"), Dec("Aliquota"), Text("Natura"), Text("RiferimentoNormativo")));
            Tables.Add(SpesometroDatiPagamentoDTE = new TypedTable<SpesometroDatiPagamentoDTERow>("SpesometroDatiPagamentoDTE", b => new SpesometroDatiPagamentoDTERow(b),
                Int("InvoiceId"), Text("ModalitaPagamento"), Text("CodicePagamento"), Dec("ImportoPagamento")));
            // A referenced earlier invoice points at the invoice that cites it through
            // CurrentInvoiceId, not InvoiceId.
            Tables.Add(SpesometroFatturaInizialeDTE = new TypedTable<SpesometroFatturaInizialeDTERow>("SpesometroFatturaInizialeDTE", b => new SpesometroFatturaInizialeDTERow(b),
                Int("CurrentInvoiceId"), Text("Numero"), Text("Data")));
            Tables.Add(SpesometroDDT = new TypedTable<SpesometroDDTRow>("SpesometroDDT", b => new SpesometroDDTRow(b),
                Int("InvoiceId"), Text("NumeroDDT")));
        }

        /// <summary>
        /// Each property is set once in the constructor to the table added there. The private
        /// setter keeps outside code from replacing it with a table that is not in Tables.
        /// </summary>
        public TypedTable<SpesometroRecordCedentePrestatoreDTERow> SpesometroRecordCedentePrestatoreDTE { get; private set; }
        public TypedTable<SpesometroCessionarioDTERow> SpesometroCessionarioDTE { get; private set; }
        public TypedTable<SpesometroBodyFatturaDTERow> SpesometroBodyFatturaDTE { get; private set; }
        public TypedTable<SpesometroBeniServiziDTERow> SpesometroBeniServiziDTE { get; private set; }
        public TypedTable<SpesometroDatiIVADTERow> SpesometroDatiIVADTE { get; private set; }
        public TypedTable<SpesometroDatiPagamentoDTERow> SpesometroDatiPagamentoDTE { get; private set; }
        public TypedTable<SpesometroFatturaInizialeDTERow> SpesometroFatturaInizialeDTE { get; private set; }
        public TypedTable<SpesometroDDTRow> SpesometroDDT { get; private set; }

        /// <summary>
        /// Every column built here allows DBNull by default, which is why the row classes expose
        /// IsXNull checks.
        /// </summary>
        private static DataColumn Text(string name) { return new DataColumn(name, typeof(string)); }
        private static DataColumn Int(string name) { return new DataColumn(name, typeof(int)); }
        private static DataColumn Dec(string name) { return new DataColumn(name, typeof(decimal)); }

        // Seller and customer share their identity and address columns.
        private static DataColumn[] Party(params string[] extra)
        {
            // The twelve shared names come first, then the extras in their given order, all as
            // string columns. For example, Party("EstablishmentFiscalCode", "CompanyLegalForm")
            // yields fourteen columns ending with those two.
            return new[] { "IdPaese", "IdCodice", "CodiceFiscale", "Denominazione", "Nome", "Cognome", "IndirizzoSede",
                "NumeroCivicoSede", "CAPSede", "ComuneSede", "ProvinciaSede", "NazioneSede" }.Concat(extra).Select(Text).ToArray();
        }

        /// <summary>
        /// A DataTable whose rows are created as TRow and can be enumerated as TRow directly, as
        /// the export's foreach over invoice headers does.
        /// </summary>
        public class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Builds a TRow from the DataRowBuilder that the DataTable supplies. The row classes
            /// have internal constructors, and this delegate is how the table reaches them.
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> createRow;

            public TypedTable(string name, Func<DataRowBuilder, TRow> createRow, params DataColumn[] columns) : base(name)
            {
                this.createRow = createRow;
                // Columns are added at construction, before any row exists, so ReadXml finds the
                // schema already in place.
                Columns.AddRange(columns);
            }

            /// <summary>
            /// Together with NewRowFromBuilder, this makes NewRow and ReadXml produce TRow
            /// instances instead of plain DataRow objects.
            /// </summary>
            protected override Type GetRowType() { return typeof(TRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return createRow(builder); }
            /// <summary>
            /// The cast holds because rows of this table are built through NewRowFromBuilder.
            /// Enumeration goes over Rows in their current order.
            /// </summary>
            public IEnumerator<TRow> GetEnumerator() { return Rows.Cast<TRow>().GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        public abstract class TypedRow : DataRow
        {
            protected TypedRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Casts the stored object straight to T. A DBNull value throws InvalidCastException,
            /// so callers check the matching IsXNull first. A column name the table lacks throws
            /// ArgumentException.
            /// </summary>
            protected T Get<T>(string column) { return (T)this[column]; }
        }

        /// <summary>
        /// Getters for the twelve columns made by Party, shared by the seller and customer rows.
        /// </summary>
        public abstract class PartyRow : TypedRow
        {
            protected PartyRow(DataRowBuilder builder) : base(builder) { }
            public string IdPaese { get { return Get<string>("IdPaese"); } }
            public string IdCodice { get { return Get<string>("IdCodice"); } }
            public string CodiceFiscale { get { return Get<string>("CodiceFiscale"); } }
            public string Denominazione { get { return Get<string>("Denominazione"); } }
            public string Nome { get { return Get<string>("Nome"); } }
            public string Cognome { get { return Get<string>("Cognome"); } }
            public string IndirizzoSede { get { return Get<string>("IndirizzoSede"); } }
            public string NumeroCivicoSede { get { return Get<string>("NumeroCivicoSede"); } }
            public string CAPSede { get { return Get<string>("CAPSede"); } }
            public string ComuneSede { get { return Get<string>("ComuneSede"); } }
            public string ProvinciaSede { get { return Get<string>("ProvinciaSede"); } }
            public string NazioneSede { get { return Get<string>("NazioneSede"); } }
            public bool IsIdPaeseNull() { return IsNull("IdPaese"); }
            public bool IsIdCodiceNull() { return IsNull("IdCodice"); }
            public bool IsCodiceFiscaleNull() { return IsNull("CodiceFiscale"); }
            public bool IsDenominazioneNull() { return IsNull("Denominazione"); }
            public bool IsNomeNull() { return IsNull("Nome"); }
            public bool IsCognomeNull() { return IsNull("Cognome"); }
            public bool IsIndirizzoSedeNull() { return IsNull("IndirizzoSede"); }
            public bool IsNumeroCivicoSedeNull() { return IsNull("NumeroCivicoSede"); }
            public bool IsCAPSedeNull() { return IsNull("CAPSede"); }
            public bool IsComuneSedeNull() { return IsNull("ComuneSede"); }
            public bool IsProvinciaSedeNull() { return IsNull("ProvinciaSede"); }
            public bool IsNazioneSedeNull() { return IsNull("NazioneSede"); }
        }

        /// <summary>
        /// Seller row. Its two extra columns have no typed getter and are read through the indexer.
        /// </summary>
        public class SpesometroRecordCedentePrestatoreDTERow : PartyRow
        {
            internal SpesometroRecordCedentePrestatoreDTERow(DataRowBuilder builder) : base(builder) { }
        }

        public class SpesometroCessionarioDTERow : PartyRow
        {
            internal SpesometroCessionarioDTERow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// There is no IsNull check for CustomerId, and reading it on a row without a value
            /// throws InvalidCastException.
            /// </summary>
            public int CustomerId { get { return Get<int>("CustomerId"); } }
            public string Notes { get { return Get<string>("Notes"); } }
            public bool IsNotesNull() { return IsNull("Notes"); }
        }

        public class SpesometroBodyFatturaDTERow : TypedRow
        {
            internal SpesometroBodyFatturaDTERow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// InvoiceId and CustomerId have no IsNull check, so every header needs them. The
            /// decimal getters also throw on a null amount, so call IsImportoTotaleDocumentoNull or
            /// IsScontoImportoNull first.
            /// </summary>
            public int InvoiceId { get { return Get<int>("InvoiceId"); } }
            public int CustomerId { get { return Get<int>("CustomerId"); } }
            public string TipoDocumento { get { return Get<string>("TipoDocumento"); } }
            public string Divisa { get { return Get<string>("Divisa"); } }
            public string Data { get { return Get<string>("Data"); } }
            public string Numero { get { return Get<string>("Numero"); } }
            public decimal ImportoTotaleDocumento { get { return Get<decimal>("ImportoTotaleDocumento"); } }
            public decimal ScontoImporto { get { return Get<decimal>("ScontoImporto"); } }
            public string Causale { get { return Get<string>("Causale"); } }
            public bool IsTipoDocumentoNull() { return IsNull("TipoDocumento"); }
            public bool IsDivisaNull() { return IsNull("Divisa"); }
            public bool IsDataNull() { return IsNull("Data"); }
            public bool IsImportoTotaleDocumentoNull() { return IsNull("ImportoTotaleDocumento"); }
            public bool IsScontoImportoNull() { return IsNull("ScontoImporto"); }
            public bool IsCausaleNull() { return IsNull("Causale"); }
        }

        public class SpesometroBeniServiziDTERow : TypedRow
        {
            internal SpesometroBeniServiziDTERow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// InvoiceId links the line to its header. Every other column has an IsNull check,
            /// because any of them may be absent from the input.
            /// </summary>
            public int InvoiceId { get { return Get<int>("InvoiceId"); } }
            public int NumeroLinea { get { return Get<int>("NumeroLinea"); } }
            public string CodiceArticoloTipo { get { return Get<string>("CodiceArticoloTipo"); } }
            public string CodiceArticoloValore { get { return Get<string>("CodiceArticoloValore"); } }
            public string Descrizione { get { return Get<string>("Descrizione"); } }
            public decimal Quantita { get { return Get<decimal>("Quantita"); } }
            public string UnitaMisura { get { return Get<string>("UnitaMisura"); } }
            public decimal PrezzoUnitario { get { return Get<decimal>("PrezzoUnitario"); } }
            public decimal ScontoImporto { get { return Get<decimal>("ScontoImporto"); } }
            public decimal PrezzoTotale { get { return Get<decimal>("PrezzoTotale"); } }
            public decimal Aliquota { get { return Get<decimal>("Aliquota"); } }
            public string Natura { get { return Get<string>("Natura"); } }
            public string RiferimentoTipoData { get { return Get<string>("RiferimentoTipoData"); } }
            public string RiferimentoTesto { get { return Get<string>("RiferimentoTesto"); } }
            public bool IsNumeroLineaNull() { return IsNull("NumeroLinea"); }
            public bool IsCodiceArticoloTipoNull() { return IsNull("CodiceArticoloTipo"); }
            public bool IsCodiceArticoloValoreNull() { return IsNull("CodiceArticoloValore"); }
            public bool IsDescrizioneNull() { return IsNull("Descrizione"); }
            public bool IsQuantitaNull() { return IsNull("Quantita"); }
            public bool IsUnitaMisuraNull() { return IsNull("UnitaMisura"); }
            public bool IsPrezzoUnitarioNull() { return IsNull("PrezzoUnitario"); }
            public bool IsScontoImportoNull() { return IsNull("ScontoImporto"); }
            public bool IsPrezzoTotaleNull() { return IsNull("PrezzoTotale"); }
            public bool IsAliquotaNull() { return IsNull("Aliquota"); }
            public bool IsNaturaNull() { return IsNull("Natura"); }
            public bool IsRiferimentoTipoDataNull() { return IsNull("RiferimentoTipoData"); }
            public bool IsRiferimentoTestoNull() { return IsNull("RiferimentoTesto"); }
        }

        public class SpesometroDatiIVADTERow : TypedRow
        {
            internal SpesometroDatiIVADTERow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Several VAT rows may share one InvoiceId; the table enforces no uniqueness.
            /// </summary>
            public int InvoiceId { get { return Get<int>("InvoiceId"); } }
            public decimal Aliquota { get { return Get<decimal>("Aliquota"); } }
            public string Natura { get { return Get<string>("Natura"); } }
            public string RiferimentoNormativo { get { return Get<string>("RiferimentoNormativo"); } }
            public bool IsAliquotaNull() { return IsNull("Aliquota"); }
            public bool IsNaturaNull() { return IsNull("Natura"); }
            public bool IsRiferimentoNormativoNull() { return IsNull("RiferimentoNormativo"); }
        }

        public class SpesometroDatiPagamentoDTERow : TypedRow
        {
            internal SpesometroDatiPagamentoDTERow(DataRowBuilder builder) : base(builder) { }
            public int InvoiceId { get { return Get<int>("InvoiceId"); } }
            public string ModalitaPagamento { get { return Get<string>("ModalitaPagamento"); } }
            public string CodicePagamento { get { return Get<string>("CodicePagamento"); } }
            public decimal ImportoPagamento { get { return Get<decimal>("ImportoPagamento"); } }
            public bool IsModalitaPagamentoNull() { return IsNull("ModalitaPagamento"); }
            public bool IsCodicePagamentoNull() { return IsNull("CodicePagamento"); }
            public bool IsImportoPagamentoNull() { return IsNull("ImportoPagamento"); }
        }

        public class SpesometroFatturaInizialeDTERow : TypedRow
        {
            internal SpesometroFatturaInizialeDTERow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Points at the invoice that cites this earlier one. Numero and Data identify the
            /// earlier invoice as text.
            /// </summary>
            public int CurrentInvoiceId { get { return Get<int>("CurrentInvoiceId"); } }
            public string Numero { get { return Get<string>("Numero"); } }
            public string Data { get { return Get<string>("Data"); } }
            public bool IsNumeroNull() { return IsNull("Numero"); }
            public bool IsDataNull() { return IsNull("Data"); }
        }

        public class SpesometroDDTRow : TypedRow
        {
            internal SpesometroDDTRow(DataRowBuilder builder) : base(builder) { }
            public int InvoiceId { get { return Get<int>("InvoiceId"); } }
            public string NumeroDDT { get { return Get<string>("NumeroDDT"); } }
            /// <summary>
            /// Unlike the other detail tables, this row can test InvoiceId for null, so a delivery
            /// note without an invoice can be skipped before InvoiceId is read.
            /// </summary>
            public bool IsInvoiceIdNull() { return IsNull("InvoiceId"); }
            public bool IsNumeroDDTNull() { return IsNull("NumeroDDT"); }
        }
    }
}
