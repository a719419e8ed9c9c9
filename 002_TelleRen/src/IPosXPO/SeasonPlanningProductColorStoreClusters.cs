/*
 * One row per planned product colour and store cluster, holding the sell-in and sell-out
 * quantities for that pair. It is the child end of StoreClustersCollection in
 * SeasonPlanningProductColors, joined by the shared association name. Its Guid key is generated by
 * XPO on save.
 */
using DevExpress.Xpo;
using System;

namespace IPosXPO
{
    public class SeasonPlanningProductColorStoreClusters : XPLiteObject
    {
        private System.Guid fSeasonPlanningProductColorStoreClusterId;
        private SeasonPlanningProductColors fSeasonPlanningProductColorId;
        private StoreClusters fStoreClusterId;
        private decimal fSellInQuantity;
        private decimal fSellOutQuantity;

        public SeasonPlanningProductColorStoreClusters(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        [Key(true)]
        public System.Guid SeasonPlanningProductColorStoreClusterId
        {
            get { return fSeasonPlanningProductColorStoreClusterId; }
            // The generic argument is left out here; the compiler infers Guid from the field type.
            set { SetPropertyValue("SeasonPlanningProductColorStoreClusterId", ref fSeasonPlanningProductColorStoreClusterId, value); }
        }

        /// <summary>
        /// This name matches StoreClustersCollection in SeasonPlanningProductColors. Setting this
        /// reference therefore places the row in that colour's collection.
        /// </summary>
        [Association("SeasonPlanningProductColorStoreClustersReferencesProductColors")]
        public SeasonPlanningProductColors SeasonPlanningProductColorId
        {
            get { return fSeasonPlanningProductColorId; }
            set { SetPropertyValue<SeasonPlanningProductColors>("SeasonPlanningProductColorId", ref fSeasonPlanningProductColorId, value); }
        }

        /// <summary>
        /// The matching collection in StoreClusters must use this same association name.
        /// </summary>
        [Association("SeasonPlanningProductColorStoreClustersReferencesStoreClusters")]
        public StoreClusters StoreClusterId
        {
            get { return fStoreClusterId; }
            set { SetPropertyValue<StoreClusters>("StoreClusterId", ref fStoreClusterId, value); }
        }

        /// <summary>
        /// Quantities are decimals, so fractional values are accepted; nothing here checks them
        /// against the parent colour's totals.
        /// </summary>
        public decimal SellInQuantity
        {
            get { return fSellInQuantity; }
            set { SetPropertyValue("SellInQuantity", ref fSellInQuantity, value); }
        }

        public decimal SellOutQuantity
        {
            get { return fSellOutQuantity; }
            set { SetPropertyValue("SellOutQuantity", ref fSellOutQuantity, value); }
        }
    }
}
