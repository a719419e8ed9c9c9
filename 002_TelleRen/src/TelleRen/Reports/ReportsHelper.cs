using IPosXPO;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using TelleRen.DataSources;
using TelleRen.DataSources.InvoicingDataSetTableAdapters;
using TelleRen.DataSources.LabelsDataSetTableAdapters;
using TelleRen.DataSources.OrdersDataSetTableAdapters;
using TelleRen.DataSources.ReservationsDataSetTableAdapters;
using DevExpress.Spreadsheet;
using DevExpress.Pdf;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace TelleRen.Reports
{
    /// <summary>
    /// Static entry points for the printable reports. The methods taking an id open their own XPO
    /// data layer and UnitOfWork on Defaults.ConnectionString and then hand over to the method that
    /// takes those objects.
    /// </summary>
    public class ReportsHelper
    {
        /// <summary>
        /// Loads from database a SensitiveDataAgreementReport or a MarketingAgreementReport for further editing (printing or saving in pdf)
        /// </summary>
        /// <param name="attachmentId">the attachment guid</param>
        /// <returns>a previously filled XtraReport</returns>
        public static RTFReportBase LoadDataReport(Guid attachmentId)
        {
            // SchemaAlreadyExists makes XPO use the existing tables as they are, without creating
            // or altering any schema.
            IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists);
            UnitOfWork unitOfWork = new UnitOfWork(dl);

            var attachment = unitOfWork.GetObjectByKey<Attachments>(attachmentId);
            // The attachment is used without a null check, so the id must exist. Any LayoutType
            // other than "SNS", including null, loads the marketing agreement.
            if (attachment.LayoutType == "SNS")
                return new SensitiveDataAgreementReport(attachment, Defaults.ConnectionString, false);
            else
                return new MarketingAgreementReport(attachment, Defaults.ConnectionString, false);
        }

        /// <summary>
        /// Creates an available reporttype from a contact and signature
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="signature"></param>
        /// <param name="reportType"></param>
        /// <returns></returns>
        public static RTFReportBase CreateDataReportPDF(Guid contactId, byte[] signature, string reportType)
        {
            IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists);
            UnitOfWork unitOfWork = new UnitOfWork(dl);
            Contacts contact = unitOfWork.GetObjectByKey<Contacts>(contactId);
            // Any reportType other than "SNS" produces a marketing agreement. There is no error
            // for an unknown code.
            if (reportType == "SNS")
                return CreateSensitiveDataReport(unitOfWork, contact, signature);
            else
                return CreateMarketingAgreementReport(unitOfWork, contact, signature);
        }

        /// <summary>
        /// Creates a marketing agreement report
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="contact"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static MarketingAgreementReport CreateMarketingAgreementReport(UnitOfWork unitOfWork, Contacts contact, byte[] signature)
        {
            return new MarketingAgreementReport(contact, unitOfWork, Defaults.ConnectionString, signature);
        }

        /// <summary>
        /// Create a sensitive data report
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="contact"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static SensitiveDataAgreementReport CreateSensitiveDataReport(UnitOfWork unitOfWork, Contacts contact, byte[] signature)
        {
            return new SensitiveDataAgreementReport(contact, unitOfWork, Defaults.ConnectionString, signature);
        }

    /// <summary>
    /// Builds the declaration of conformity for one order detail (a pair of glasses) and returns it
    /// as a PDF stream.
    /// </summary>
    public static MemoryStream CreateConformityReportPDF(Guid orderDetailId)
    {
      // The PDF is complete when returned, so the data layer and unit of work are released here.
      using (IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists))
      using (UnitOfWork unitOfWork = new UnitOfWork(dl))
      {
            OrderDetails glasses = unitOfWork.GetObjectByKey<OrderDetails>(orderDetailId);

      return CreateConformityReport(unitOfWork, glasses);
      }
    }

        /// <summary>
        /// Create a conformity report
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="glasses"></param>
        /// <returns></returns>
        public static MemoryStream CreateConformityReport(UnitOfWork unitOfWork, OrderDetails glasses)
        {
            var report = new ConformityReport(glasses, Defaults.ConnectionString);
            // The returned stream belongs to the caller, who must dispose it.
            return report.ExportToPdf();
        }

    public static MemoryStream CreateClinicalStatusReportPDF(Guid clinicalStatusId)
    {
      // The PDF is complete when returned, so the data layer and unit of work are released here.
      using (IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists))
      using (UnitOfWork unitOfWork = new UnitOfWork(dl))
      {
            ClinicalStatus clinicalStatus = unitOfWork.GetObjectByKey<ClinicalStatus>(clinicalStatusId);

      return CreateClinicalStatusReport(unitOfWork, clinicalStatus);
      }
    }

    public static MemoryStream CreateClinicalStatusReport(UnitOfWork unitOfWork, ClinicalStatus clinicalStatus)
    {
      // Only "GL" (glasses) and "CL" (contact lenses) are handled. Any other prescription type
      // returns null, so callers must check the result.
      if (clinicalStatus.PrescriptionType == "GL")
      {
        var report = new GlassesClinicalStatusReport(unitOfWork, clinicalStatus, Defaults.ConnectionString);
        return report.ExportToPdf();
      }
      else if (clinicalStatus.PrescriptionType == "CL")
      {
        var report = new ContactLensesClinicalStatusReport(unitOfWork, clinicalStatus, Defaults.ConnectionString);
        return report.ExportToPdf();
      }
      else
        return null;
    }

      /// <summary>
      /// Certifies and numbers the invoice for a receipt, then builds its report. Every step runs
      /// in one transaction on one connection: read store settings, run the certify procedure, fill
      /// the report, save the invoice, commit. Any failure returns null and leaves the transaction
      /// uncommitted.
      /// </summary>
      public static TempClinicalInvoiceReport CreateInvoiceReport(Guid receiptId, Guid contactId)
      {
          string storeCode;
          string storeName;
          // Used as the transaction sign when the receipt has none (NULL column or no matching
          // receipt).
          int operation = 1;
          string invoiceNumberFormat;
          string receiptInvoiceNotes1;
          string receiptInvoiceNotes2;
          SqlConnection myConnection = new SqlConnection(Defaults.ConnectionString);
          SqlDataReader myReader = null;
          // Each setting is taken from a row for this store and register, else a store-wide row,
          // else a global row: ORDER BY puts the rows with a store and register first, as NULLs
          // sort last when descending. Every DECLARE falls back to NULL when nothing matches. The
          // final SELECT has no FROM, so it always returns exactly one row.
          SqlCommand myCommand = new SqlCommand("DECLARE @StoreCode VARCHAR(20) = (SELECT Code FROM Stores WHERE StoreId = @StoreId) " +
                                         "DECLARE @StoreName VARCHAR(50) = (SELECT Name FROM Stores WHERE StoreId = @StoreId) " +
                                         "DECLARE @TransactionSign INT = (SELECT TransactionSign FROM Receipts WHERE ReceiptId = @ReceiptId) " +
                                              "DECLARE @InvoiceNumberFormat VARCHAR(20) = (SELECT TOP 1 ParameterValue AS InvoiceNumberFormat " +
                                              "FROM StoreSetup " +
                                              "WHERE     ParameterName = 'InvoiceNumberFormat' " +
                                              "    AND(        (StoreId = @StoreId AND CashRegister = @CashRegister) " +
                                              "        OR(StoreId = @StoreId AND CashRegister IS NULL) " +
                                              "        OR(StoreId IS NULL AND CashRegister IS NULL)) ORDER BY StoreId DESC, CashRegister DESC) " +
                                         "DECLARE @ReceiptInvoiceNotes1 VARCHAR(100) = (SELECT TOP 1 ParameterValue AS ReceiptInvoiceNotes1 " +
                                         "FROM StoreSetup " +
                                              "WHERE     ParameterName = 'ReceiptInvoiceNotes' " +
                                              "    AND ParameterAttribute = 'Line1' " +
                                              "    AND(         (StoreId = @StoreId AND CashRegister = @CashRegister) " +
                                              "         OR(StoreId = @StoreId AND CashRegister IS NULL) " +
                                              "         OR(StoreId IS NULL AND CashRegister IS NULL)) ORDER BY StoreId DESC, CashRegister DESC) " +
                                         "DECLARE @ReceiptInvoiceNotes2 VARCHAR(100) = (SELECT TOP 1 ParameterValue AS ReceiptInvoiceNotes2 " +
                                         "FROM StoreSetup " +
                                              "WHERE     ParameterName = 'ReceiptInvoiceNotes' " +
                                              "    AND ParameterAttribute = 'Line2' " +
                                              "    AND(         (StoreId = @StoreId AND CashRegister = @CashRegister) " +
                                              "         OR(StoreId = @StoreId AND CashRegister IS NULL) " +
                                              "         OR(StoreId IS NULL AND CashRegister IS NULL)) ORDER BY StoreId DESC, CashRegister DESC) " +
                                              " SELECT @StoreCode AS StoreCode, @StoreName AS StoreName, @TransactionSign AS TransactionSign, @InvoiceNumberFormat AS InvoiceNumberFormat, @ReceiptInvoiceNotes1 AS ReceiptInvoiceNotes1, " +
                                              " @ReceiptInvoiceNotes2 AS ReceiptInvoiceNotes2 ", myConnection);
          myCommand.Parameters.AddWithValue("@StoreId", Defaults.StoreId);
          myCommand.Parameters.AddWithValue("@CashRegister", Defaults.CashRegister);
          myCommand.Parameters.AddWithValue("@ReceiptId", receiptId);
          try
          {
              myConnection.Open();
              SqlTransaction myTransaction = myConnection.BeginTransaction();

              myCommand.Transaction = myTransaction;
              myReader = myCommand.ExecuteReader();
              if (!myReader.Read())
              {
                  throw new Exception("Error loading data from database.");
              }
              // These direct casts throw on a NULL column, and the catch below turns that into a
              // null result. Store code and name, the invoice number format and both note lines
              // must therefore be configured.
              storeCode = (string)myReader["StoreCode"];
              storeName = (string)myReader["StoreName"];

              invoiceNumberFormat = (string)myReader["InvoiceNumberFormat"];
              receiptInvoiceNotes1 = (string)myReader["ReceiptInvoiceNotes1"];
              receiptInvoiceNotes2 = (string)myReader["ReceiptInvoiceNotes2"];
              // TransactionSign is the only column allowed to be NULL.
              var transactionSign = myReader["TransactionSign"];
              if (transactionSign != null
                  && transactionSign != DBNull.Value)
                  operation = (int)transactionSign;
              // The reader must be closed before another command runs on the same connection,
              // because a SqlConnection allows only one open reader unless MARS is enabled.
              myReader.Close();

              // Bound to myTransaction, so the certification and numbering are undone if any later
              // step fails before Commit.
              SqlCommand cmdInvoicesCertify = new SqlCommand("PosInvoicesCertify_1_10_20", myConnection, myTransaction);
              cmdInvoicesCertify.CommandType = CommandType.StoredProcedure;
              cmdInvoicesCertify.Parameters.Add("@ReceiptId", SqlDbType.UniqueIdentifier).Value = receiptId;
              cmdInvoicesCertify.Parameters.Add("@ContactId", SqlDbType.UniqueIdentifier).Value = contactId;
              cmdInvoicesCertify.Parameters.Add("@TransactionSign", SqlDbType.Int).Value = operation;
              DatabaseOperations.SqlExecuteNonQuery(cmdInvoicesCertify);

              // Gets the same connection and transaction so its reads see the uncommitted
              // certification. It must be filled and saved before Commit.
              var tempClinicalInvoiceReport = new TempClinicalInvoiceReport(myConnection, myTransaction, receiptId, (SaleOrder)null, storeCode, invoiceNumberFormat);
              tempClinicalInvoiceReport.FillReportDasource();
              tempClinicalInvoiceReport.SaveInvoiceIfNew();
              // Commit happens only after the invoice is saved. Until then nothing from this call
              // is committed.
              myTransaction.Commit();
              return tempClinicalInvoiceReport;
          }
          catch (Exception ex)
          {
              // Errors are reported through ErrorHandling rather than rethrown. Callers see only a
              // null report.
              ErrorHandling.HandleException(ex);
              return null;
          }
          finally
          {
              // Runs on success and failure alike, so the reader and connection are always
              // released.
              if (myReader != null && !myReader.IsClosed)
                  myReader.Close();
              myConnection.Close();
          }
      }


    /// <summary>
    /// Create a pdf report for the given work order id
    /// </summary>
    /// <param name="orderId"></param>
    /// <returns></returns>
    public static MemoryStream CreateWorkOrderReportPDF(Guid orderId)
    {
      // The PDF is complete when returned, so the data layer and unit of work are released here.
      using (IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists))

      // Create the unit of work
      using (UnitOfWork unitOfWork = new UnitOfWork(dl))
      {
      var order = unitOfWork.GetObjectByKey<Orders>(orderId);

      return CreateWorkOrderReport(unitOfWork, order);
      }
    }

    /// <summary>
    /// Create a pdf report for the given order
    /// </summary>
    /// <param name="unitOfWork"></param>
    /// <param name="order"></param>
    /// <returns></returns>
    public static MemoryStream CreateWorkOrderReport(UnitOfWork unitOfWork, Orders order)
    {
      // The PDF is produced immediately. The returned stream belongs to the caller, who must
      // dispose it.
      var report = new WorkOrderReport(unitOfWork, order, Defaults.ConnectionString);
      return report.ExportToPdf();
    }

    /// <summary>
    /// Loads from database a SensitiveDataAgreementReport
    /// </summary>
    /// <param name="attachmentId">the attachment guid</param>
    /// <returns>a previously filled XtraReport</returns>
    public static SensitiveDataAgreementReport LoadSensitiveDataReport(Guid attachmentId)
    {
      IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists);
      UnitOfWork unitOfWork = new UnitOfWork(dl);
      var attachment = unitOfWork.GetObjectByKey<Attachments>(attachmentId);
      // Always builds the sensitive data agreement, whatever the attachment's LayoutType, unlike
      // LoadDataReport.
      return new SensitiveDataAgreementReport(attachment, Defaults.ConnectionString, false);
    }


    /// <summary>
    /// Create a sensitive data agreement pdf report for the given contact
    /// </summary>
    /// <param name="contactId"></param>
    /// <param name="signature"></param>
    /// <returns></returns>
    public static SensitiveDataAgreementReport CreateSensitiveDataReportPDF(Guid contactId, byte[] signature)
    {
      IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists);

      // Create the unit of work
      UnitOfWork unitOfWork = new UnitOfWork(dl);
      // The contact is passed on without a null check, so contactId must exist.
      Contacts contact = unitOfWork.GetObjectByKey<Contacts>(contactId);
      return CreateSensitiveDataReport(unitOfWork, contact, signature);
    }


    /// <summary>
    /// Create a marketing agreement pdf report for the given contact
    /// </summary>
    /// <param name="contactId"></param>
    /// <param name="signature"></param>
    /// <returns></returns>
    public static MarketingAgreementReport CreateMarketingAgreementReportPDF(Guid contactId, byte[] signature)
    {
      IDataLayer dl = XpoDefault.GetDataLayer(Defaults.ConnectionString, AutoCreateOption.SchemaAlreadyExists);

      // Create the unit of work
      UnitOfWork unitOfWork = new UnitOfWork(dl);
      // The contact is passed on without a null check, so contactId must exist.
      Contacts contact = unitOfWork.GetObjectByKey<Contacts>(contactId);
      return CreateMarketingAgreementReport(unitOfWork, contact, signature);
    }
  }
}
