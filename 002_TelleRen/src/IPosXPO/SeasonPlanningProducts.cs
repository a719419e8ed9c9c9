/*
 * The product line of a season plan. Each row belongs to one SeasonPlanning through
 * SeasonPlanningId. It may point to a previous product and linkage, a buyer plan product, and a
 * subfamily, group, type and supplier. It stores the new season product's code and name, planned
 * quantities, prices, a metric and a status string. SellInValue, SellOutValue, SellOutRate and
 * Margin are read from database columns but never written by XPO, so they only change here after
 * the object is fetched again. Below each line sit two breakdowns, one per colour and one per
 * store cluster, plus a collection of buyer plan products.
 */
using DevExpress.Xpo;
using System;

namespace IPosXPO
{
    public class SeasonPlanningProducts : XPLiteObject
    {
        private Guid fSeasonPlanningProductId;
        private SeasonPlanning fSeasonPlanningId;
        /// <summary>
        /// This is a plain string with no Size attribute, so XPO uses its default string column
        /// length. It is not a reference to a product object.
        /// </summary>
        private string fPreviousProductId;
        private Linkages fPreviousLinkageId;
        private string fNewSeasonProductId;
        private string fNewSeasonProductCode;
        private string fNewSeasonProductName;
        /// <summary>
        /// Two buyer plan links sit side by side: this single reference and
        /// BuyerPlanProductsCollection below, each under its own association name.
        /// CreatedFromBuyerPlan is a separate flag and is not set from either one.
        /// </summary>
        private BuyerPlanProducts fBuyerPlanProductId;
        private bool fCreatedFromBuyerPlan;
        private ProductSubfamilies fProductSubfamilyId;
        private ProductGroups fProductGroupId;
        private ProductTypes fProductTypeId;
        /// <summary>
        /// This count is stored, not computed from SeasonPlanningProductColorsCollection, so the
        /// two can differ unless callers keep them in step.
        /// </summary>
        private int fProductColorCount;
        private Companies fSupplierId;
        private string fMetric;
        private string fPlanningStatus;
        private decimal fSellInQuantity;
        private decimal fAcquisitionPrice;
        private decimal fSalePrice;
        /// <summary>
        /// FetchOnly makes XPO read this column on load but leave it out of inserts and updates.
        /// Persistent gives the column name, because the field itself carries the f prefix.
        /// </summary>
        [FetchOnly]
        [Persistent("SellInValue")]
        private decimal fSellInValue;
        private decimal fSellOutQuantity;
        /// <summary>
        /// The same fetch-only mapping as fSellInValue, for the SellOutValue column.
        /// </summary>
        [FetchOnly]
        [Persistent("SellOutValue")]
        private decimal fSellOutValue;
        [FetchOnly]
        [Persistent("SellOutRate")]
        private decimal fSellOutRate;
        [FetchOnly]
        [Persistent("Margin")]
        private decimal fMargin;
        private string fNotes;

        public SeasonPlanningProducts(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        [Key(true)]
        public Guid SeasonPlanningProductId
        {
            get { return fSeasonPlanningProductId; }
            set { SetPropertyValue<Guid>("SeasonPlanningProductId", ref fSeasonPlanningProductId, value); }
        }

        [Association("SeasonPlanningProductsReferencesSeasonPlanning")]
        public SeasonPlanning SeasonPlanningId
        {
            get { return fSeasonPlanningId; }
            set { SetPropertyValue<SeasonPlanning>("SeasonPlanningId", ref fSeasonPlanningId, value); }
        }

        public string PreviousProductId
        {
            get { return fPreviousProductId; }
            set { SetPropertyValue<string>("PreviousProductId", ref fPreviousProductId, value); }
        }

        [Association("SeasonPlanningProductsReferencesPreviousLinkages")]
        public Linkages PreviousLinkageId
        {
            get { return fPreviousLinkageId; }
            set { SetPropertyValue<Linkages>("PreviousLinkageId", ref fPreviousLinkageId, value); }
        }

        public string NewSeasonProductId
        {
            get { return fNewSeasonProductId; }
            set { SetPropertyValue<string>("NewSeasonProductId", ref fNewSeasonProductId, value); }
        }

        [Size(50)]
        public string NewSeasonProductCode
        {
            get { return fNewSeasonProductCode; }
            set { SetPropertyValue<string>("NewSeasonProductCode", ref fNewSeasonProductCode, value); }
        }

        [Size(500)]
        public string NewSeasonProductName
        {
            get { return fNewSeasonProductName; }
            set { SetPropertyValue<string>("NewSeasonProductName", ref fNewSeasonProductName, value); }
        }

        [Association("SeasonPlanningProductsReferencesBuyerPlanProducts")]
        public BuyerPlanProducts BuyerPlanProductId
        {
            get { return fBuyerPlanProductId; }
            set { SetPropertyValue<BuyerPlanProducts>("BuyerPlanProductId", ref fBuyerPlanProductId, value); }
        }

        public bool CreatedFromBuyerPlan
        {
            get { return fCreatedFromBuyerPlan; }
            set { SetPropertyValue<bool>("CreatedFromBuyerPlan", ref fCreatedFromBuyerPlan, value); }
        }

        [Association("SeasonPlanningProductsReferencesProductSubfamilies")]
        public ProductSubfamilies ProductSubfamilyId
        {
            get { return fProductSubfamilyId; }
            set { SetPropertyValue<ProductSubfamilies>("ProductSubfamilyId", ref fProductSubfamilyId, value); }
        }

        [Association("SeasonPlanningProductsReferencesProductGroups")]
        public ProductGroups ProductGroupId
        {
            get { return fProductGroupId; }
            set { SetPropertyValue<ProductGroups>("ProductGroupId", ref fProductGroupId, value); }
        }

        [Association("SeasonPlanningProductsReferencesProductTypes")]
        public ProductTypes ProductTypeId
        {
            get { return fProductTypeId; }
            set { SetPropertyValue<ProductTypes>("ProductTypeId", ref fProductTypeId, value); }
        }

        public int ProductColorCount
        {
            get { return fProductColorCount; }
            set { SetPropertyValue<int>("ProductColorCount", ref fProductColorCount, value); }
        }

        [Association("SeasonPlanningProductsReferencesCompanies")]
        public Companies SupplierId
        {
            get { return fSupplierId; }
            set { SetPropertyValue<Companies>("SupplierId", ref fSupplierId, value); }
        }

        public string Metric
        {
            get { return fMetric; }
            set { SetPropertyValue<string>("Metric", ref fMetric, value); }
        }

        public string PlanningStatus
        {
            get { return fPlanningStatus; }
            set { SetPropertyValue<string>("PlanningStatus", ref fPlanningStatus, value); }
        }

        /// <summary>
        /// Changing quantities or prices does not update SellInValue, SellOutValue, SellOutRate or
        /// Margin in memory. Those change only when the row is fetched again.
        /// </summary>
        public decimal SellInQuantity
        {
            get { return fSellInQuantity; }
            set { SetPropertyValue<decimal>("SellInQuantity", ref fSellInQuantity, value); }
        }

        public decimal AcquisitionPrice
        {
            get { return fAcquisitionPrice; }
            set { SetPropertyValue<decimal>("AcquisitionPrice", ref fAcquisitionPrice, value); }
        }

        public decimal SalePrice
        {
            get { return fSalePrice; }
            set { SetPropertyValue<decimal>("SalePrice", ref fSalePrice, value); }
        }

        /// <summary>
        /// PersistentAlias maps SellInValue to the stored field, so criteria and sorting can refer
        /// to it. The getter returns the last fetched value, so a new unsaved object reads 0.
        /// </summary>
        [PersistentAlias("fSellInValue")]
        public decimal SellInValue => fSellInValue;

        public decimal SellOutQuantity
        {
            get { return fSellOutQuantity; }
            set { SetPropertyValue<decimal>("SellOutQuantity", ref fSellOutQuantity, value); }
        }

        [PersistentAlias("fSellOutValue")]
        public decimal SellOutValue => fSellOutValue;

        /// <summary>
        /// This follows the same pattern as SellInValue: a read-only alias of a fetch-only column.
        /// </summary>
        [PersistentAlias("fSellOutRate")]
        public decimal SellOutRate => fSellOutRate;

        [PersistentAlias("fMargin")]
        public decimal Margin => fMargin;

        [Size(2000)]
        public string Notes
        {
            get { return fNotes; }
            set { SetPropertyValue<string>("Notes", ref fNotes, value); }
        }

        /// <summary>
        /// This matches SeasonPlanningProductId in SeasonPlanningProductsStoreClusters.
        /// </summary>
        [Association("SeasonPlanningProductsStoreClustersReferencesSeasonPlanningProducts")]
        public XPCollection<SeasonPlanningProductsStoreClusters> SeasonPlanningProductsStoreClustersCollection
        {
            get { return GetCollection<SeasonPlanningProductsStoreClusters>("SeasonPlanningProductsStoreClustersCollection"); }
        }

        /// <summary>
        /// The other end of this association is in BuyerPlanProducts, under this same name.
        /// </summary>
        [Association("BuyerPlanProductsReferencesSeasonPlanningProducts")]
        public XPCollection<BuyerPlanProducts> BuyerPlanProductsCollection
        {
            get { return GetCollection<BuyerPlanProducts>("BuyerPlanProductsCollection"); }
        }

        /// <summary>
        /// This matches SeasonPlanningProductId in SeasonPlanningProductColors. Each colour row in
        /// turn carries its own store cluster split.
        /// </summary>
        [Association("SeasonPlanningProductColorsReferencesSeasonPlanningProducts")]
        public XPCollection<SeasonPlanningProductColors> SeasonPlanningProductColorsCollection
        {
            get { return GetCollection<SeasonPlanningProductColors>("SeasonPlanningProductColorsCollection"); }
        }
    }
}
