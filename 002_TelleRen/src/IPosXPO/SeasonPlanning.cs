/*
 * A season planning header row. It links a target season, an optional previous season and a store
 * cluster category to a reference sales period. It also holds free-text lists of reference seasons
 * and stock references, four adjustment decimals, an end-of-season stock percentage, and cost and
 * sale price increments. Its planned product lines hang off SeasonPlanningProductsCollection,
 * which shares its association name with the SeasonPlanningId reference in SeasonPlanningProducts.
 * Setting that reference on a product therefore also shows the product in this collection. The
 * class stores values as given and computes nothing except the SeasonName shortcut.
 */
using DevExpress.Xpo;
using System;

namespace IPosXPO
{
    public class SeasonPlanning : XPLiteObject
    {
        private int fSeasonPlanningId;
        private Seasons fSeasonId;
        private string fReferenceSalesSeasonIdsList;
        private string fPreviousSeasonsSubfamilyStockReference;
        private DateTime fReferencePeriodStartDate;
        private DateTime fReferencePeriodEndDate;
        private decimal fAdjustment1;
        private decimal fAdjustment2;
        private decimal fAdjustment3;
        private decimal fAdjustment4;
        private decimal fEndOfSeasonStockPercentage;
        private decimal fCostPriceIncrement;
        private decimal fSalePriceIncrement;
        private Seasons fPreviousSeasonId;
        private ClusterCategories fStoreClusterCategoryId;
        private DateTime fCreateTime;
        private DateTime fModifyTime;
        private string fNotes;

        public SeasonPlanning(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        /// <summary>
        /// Key(true) on an int key lets the database assign the identity value on insert, so a new
        /// object reads 0 here until it is saved.
        /// </summary>
        [Key(true)]
        public int SeasonPlanningId
        {
            get { return fSeasonPlanningId; }
            set { SetPropertyValue<int>("SeasonPlanningId", ref fSeasonPlanningId, value); }
        }

        /// <summary>
        /// SeasonId and PreviousSeasonId both point at Seasons under different association names.
        /// XPO therefore keeps them as two separate relationships, each with its own collection on
        /// the Seasons side.
        /// </summary>
        [Association("SeasonPlanningReferencesSeasons")]
        public Seasons SeasonId
        {
            get { return fSeasonId; }
            set { SetPropertyValue<Seasons>("SeasonId", ref fSeasonId, value); }
        }

        /// <summary>
        /// This is one string of up to 2000 characters that the class never parses, so whatever
        /// separator format callers use is kept as written.
        /// </summary>
        [Size(2000)]
        public string ReferenceSalesSeasonIdsList
        {
            get { return fReferenceSalesSeasonIdsList; }
            set { SetPropertyValue<string>("ReferenceSalesSeasonIdsList", ref fReferenceSalesSeasonIdsList, value); }
        }

        [Size(2000)]
        public string PreviousSeasonsSubfamilyStockReference
        {
            get { return fPreviousSeasonsSubfamilyStockReference; }
            set { SetPropertyValue<string>("PreviousSeasonsSubfamilyStockReference", ref fPreviousSeasonsSubfamilyStockReference, value); }
        }

        /// <summary>
        /// Neither date is checked against the other, so nothing ensures start comes before end. If
        /// never set, both keep DateTime.MinValue.
        /// </summary>
        public DateTime ReferencePeriodStartDate
        {
            get { return fReferencePeriodStartDate; }
            set { SetPropertyValue<DateTime>("ReferencePeriodStartDate", ref fReferencePeriodStartDate, value); }
        }

        public DateTime ReferencePeriodEndDate
        {
            get { return fReferencePeriodEndDate; }
            set { SetPropertyValue<DateTime>("ReferencePeriodEndDate", ref fReferencePeriodEndDate, value); }
        }

        /// <summary>
        /// The four adjustments are independent decimals with no range check; this class never
        /// combines them with other fields.
        /// </summary>
        public decimal Adjustment1
        {
            get { return fAdjustment1; }
            set { SetPropertyValue<decimal>("Adjustment1", ref fAdjustment1, value); }
        }

        public decimal Adjustment2
        {
            get { return fAdjustment2; }
            set { SetPropertyValue<decimal>("Adjustment2", ref fAdjustment2, value); }
        }

        public decimal Adjustment3
        {
            get { return fAdjustment3; }
            set { SetPropertyValue<decimal>("Adjustment3", ref fAdjustment3, value); }
        }

        public decimal Adjustment4
        {
            get { return fAdjustment4; }
            set { SetPropertyValue<decimal>("Adjustment4", ref fAdjustment4, value); }
        }

        /// <summary>
        /// This is stored as a plain decimal; nothing here fixes whether 10 means ten percent or a
        /// fraction.
        /// </summary>
        public decimal EndOfSeasonStockPercentage
        {
            get { return fEndOfSeasonStockPercentage; }
            set { SetPropertyValue<decimal>("EndOfSeasonStockPercentage", ref fEndOfSeasonStockPercentage, value); }
        }

        public decimal CostPriceIncrement
        {
            get { return fCostPriceIncrement; }
            set { SetPropertyValue<decimal>("CostPriceIncrement", ref fCostPriceIncrement, value); }
        }

        public decimal SalePriceIncrement
        {
            get { return fSalePriceIncrement; }
            set { SetPropertyValue<decimal>("SalePriceIncrement", ref fSalePriceIncrement, value); }
        }

        /// <summary>
        /// This is a separate relationship from SeasonId, so the same season may be set in both
        /// without conflict.
        /// </summary>
        [Association("SeasonPlanningReferencesPreviousSeason")]
        public Seasons PreviousSeasonId
        {
            get { return fPreviousSeasonId; }
            set { SetPropertyValue<Seasons>("PreviousSeasonId", ref fPreviousSeasonId, value); }
        }

        [Association("SeasonPlanningReferencesStoreClusterCategories")]
        public ClusterCategories StoreClusterCategoryId
        {
            get { return fStoreClusterCategoryId; }
            set { SetPropertyValue<ClusterCategories>("StoreClusterCategoryId", ref fStoreClusterCategoryId, value); }
        }

        /// <summary>
        /// CreateTime and ModifyTime are never filled automatically here; neither AfterConstruction
        /// nor the setters touch them.
        /// </summary>
        public DateTime CreateTime
        {
            get { return fCreateTime; }
            set { SetPropertyValue<DateTime>("CreateTime", ref fCreateTime, value); }
        }

        public DateTime ModifyTime
        {
            get { return fModifyTime; }
            set { SetPropertyValue<DateTime>("ModifyTime", ref fModifyTime, value); }
        }

        [Size(2000)]
        public string Notes
        {
            get { return fNotes; }
            set { SetPropertyValue<string>("Notes", ref fNotes, value); }
        }

        /// <summary>
        /// A read-only shortcut to the season's name. If SeasonId is null, reading it throws
        /// NullReferenceException. It has no setter, so XPO does not map it to a column.
        /// </summary>
        public string SeasonName => SeasonId.Name;

        /// <summary>
        /// GetCollection loads the products on first access. Adding or removing items keeps each
        /// product's SeasonPlanningId in step.
        /// </summary>
        [Association("SeasonPlanningProductsReferencesSeasonPlanning")]
        public XPCollection<SeasonPlanningProducts> SeasonPlanningProductsCollection
        {
            get { return GetCollection<SeasonPlanningProducts>("SeasonPlanningProductsCollection"); }
        }
    }
}
