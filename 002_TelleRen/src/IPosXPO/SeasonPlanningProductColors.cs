/*
 * The colour-level line of a planned product. For one SeasonPlanningProducts row and one colour,
 * it stores sell-in and sell-out quantities along with acquisition and sale prices. Through
 * StoreClustersCollection it holds the split of those figures per store cluster. The parent link
 * and that collection each share their association name with the other class, so XPO keeps both
 * directions in step. Nothing here sums the store cluster rows or checks them against this
 * colour's own quantities.
 */
using System;
using DevExpress.Xpo;

namespace IPosXPO
{
    public class SeasonPlanningProductColors : XPLiteObject
    {
        private System.Guid fSeasonPlanningProductColorId;
        private SeasonPlanningProducts fSeasonPlanningProductId;
        private Colors fColorId;
        private decimal fSellInQuantity;
        private decimal fAcquisitionPrice;
        private decimal fSellOutQuantity;
        private decimal fSalePrice;

        public SeasonPlanningProductColors(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        [Key(true)]
        public System.Guid SeasonPlanningProductColorId
        {
            get { return fSeasonPlanningProductColorId; }
            set { SetPropertyValue("SeasonPlanningProductColorId", ref fSeasonPlanningProductColorId, value); }
        }

        /// <summary>
        /// This matches SeasonPlanningProductColorsCollection in SeasonPlanningProducts.
        /// </summary>
        [Association("SeasonPlanningProductColorsReferencesSeasonPlanningProducts")]
        public SeasonPlanningProducts SeasonPlanningProductId
        {
            get { return fSeasonPlanningProductId; }
            set { SetPropertyValue<SeasonPlanningProducts>("SeasonPlanningProductId", ref fSeasonPlanningProductId, value); }
        }

        [Association("SeasonPlanningProductColorsReferencesColors")]
        public Colors ColorId
        {
            get { return fColorId; }
            set { SetPropertyValue<Colors>("ColorId", ref fColorId, value); }
        }

        /// <summary>
        /// Quantities and prices are independent decimals; no value such as quantity times price is
        /// derived in this class.
        /// </summary>
        public decimal SellInQuantity
        {
            get { return fSellInQuantity; }
            set { SetPropertyValue("SellInQuantity", ref fSellInQuantity, value); }
        }

        public decimal AcquisitionPrice
        {
            get { return fAcquisitionPrice; }
            set { SetPropertyValue("AcquisitionPrice", ref fAcquisitionPrice, value); }
        }

        public decimal SellOutQuantity
        {
            get { return fSellOutQuantity; }
            set { SetPropertyValue("SellOutQuantity", ref fSellOutQuantity, value); }
        }

        public decimal SalePrice
        {
            get { return fSalePrice; }
            set { SetPropertyValue("SalePrice", ref fSalePrice, value); }
        }

        /// <summary>
        /// Loaded on first access; each element's SeasonPlanningProductColorId points back at this
        /// object.
        /// </summary>
        [Association("SeasonPlanningProductColorStoreClustersReferencesProductColors")]
        public XPCollection<SeasonPlanningProductColorStoreClusters> StoreClustersCollection
        {
            get { return GetCollection<SeasonPlanningProductColorStoreClusters>("StoreClustersCollection"); }
        }
    }
}
