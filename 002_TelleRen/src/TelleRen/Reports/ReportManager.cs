/*
 * ReportManager hands its ReportBase the report type code and resource name it was built with,
 * through the two overridden properties. SetDataSource then uses that same type code to create a
 * new data source object for the report. A code that no case matches gives null.
 */
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Windows.Forms;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using TelleRen.DataSources;
using DevExpress.Utils.Util;
using DevExpress.Xpo.DB;
using static TelleRen.Reports.SensitiveDataAgreementReport;
using static TelleRen.Reports.ConformityReport;
using static TelleRen.Reports.MarketingAgreementReport;
using DevExpress.Xpo;
using IPosXPO;

namespace TelleRen.Reports
{
    public class ReportManager : ReportBase
    {
        private string mReportType;

        private string mReportResourceName;

        protected override string ReportResourceName
        {
            get { return mReportResourceName; }
        }

        protected override string ReportType
        {
            get { return mReportType; }
        }

        public ReportManager(string reportType, string reportResourceName)
        {
            mReportType = reportType;
            mReportResourceName = reportResourceName;
        }

        /// <summary>
        /// Unlike the two-argument constructor, this one also sets the inherited
        /// ReportConnectionString.
        /// </summary>
        public ReportManager(string reportType, string reportResourceName, string reportConnectionString)
        {
            mReportType = reportType;
            mReportResourceName = reportResourceName;
            ReportConnectionString = reportConnectionString;
        }

        /// <summary>
        /// Associates a datasource to the report
        /// </summary>
        /// <returns></returns>
        public object SetDataSource()
        {
            // The match is exact and case-sensitive, so "inv" or any unlisted code reaches default
            // and returns null. Some codes share one source: DDT and SHI, EG and EGS, and WO and
            // WOQ. CLR and GLR both create an XPCollection of ClinicalStatus.
            switch (mReportType)
            {
                case "INV":
                    return new ReservationsDataSet();
                case "DDT":
                case "SHI":
                    return new DeliveryDocumentsReportDataSet();
                case "EG":
            case "EGS":
                    return new EntranceGoodsReportDataSet();
                case "SPO":
                    return new OrdersDataSet();
                case "STO":
                    return new StoreOrderReportDataSet();
                case "SNS":
                    // SNS, CNF and MRK each return a one-element array that wraps a single data
                    // source, while the other cases return the object itself.
                    return new SensitiveDataDataSource[] { new SensitiveDataDataSource() };
                case "CNF":
                    return new ConformityDataSource[] { new ConformityDataSource(null) };
                case "MRK":
                    return new MarketingAgreementDataSource[] { new MarketingAgreementDataSource() };
                case "CLR":
                    return new XPCollection(typeof(ClinicalStatus));
                case "GLR":
                    return new XPCollection(typeof(ClinicalStatus));
                case "WO":
                case "WOQ":
                    return new XPCollection(typeof(OrderDetails));
                case "INVDDT":
                    return new InvoicingDataSet();
                case "LBL01":
                    return new LabelsDataSet();
                default:
                    return null;
            }
        }
    }
}
