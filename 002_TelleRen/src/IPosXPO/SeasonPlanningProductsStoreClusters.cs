/*
 * The product-level split of a planned product across store clusters. There is one row per product
 * line and cluster, with sell-in and sell-out quantities, attached to
 * SeasonPlanningProductsStoreClustersCollection through the shared association name. SellOutRate
 * is read from a database column and never written by XPO. It reflects the quantities as of the
 * last fetch, not the values currently in memory.
 */
using DevExpress.Xpo;
using System;

namespace IPosXPO
{
    public class SeasonPlanningProductsStoreClusters : XPLiteObject
    {
        private System.Guid fSeasonPlanningProductsStoreClusterId;
        private SeasonPlanningProducts fSeasonPlanningProductId;
        private StoreClusters fStoreClusterId;
        private decimal fSellInQuantity;
        private decimal fSellOutQuantity;
        /// <summary>
        /// FetchOnly keeps this field out of inserts and updates; Persistent maps it to the
        /// SellOutRate column.
        /// </summary>
        [FetchOnly]
        [Persistent("SellOutRate")]
        private decimal fSellOutRate;

        public SeasonPlanningProductsStoreClusters(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        [Key(true)]
        public Guid SeasonPlanningProductsStoreClusterId
        {
            get { return fSeasonPlanningProductsStoreClusterId; }
            set { SetPropertyValue<Guid>("SeasonPlanningProductsStoreClusterId", ref fSeasonPlanningProductsStoreClusterId, value); }
        }

        /// <summary>
        /// This matches SeasonPlanningProductsStoreClustersCollection in SeasonPlanningProducts.
        /// </summary>
        [Association("SeasonPlanningProductsStoreClustersReferencesSeasonPlanningProducts")]
        public SeasonPlanningProducts SeasonPlanningProductId
        {
            get { return fSeasonPlanningProductId; }
            set { SetPropertyValue<SeasonPlanningProducts>("SeasonPlanningProductId", ref fSeasonPlanningProductId, value); }
        }

        [Association("SeasonPlanningProductsStoreClustersReferencesStoreClusters")]
        public StoreClusters StoreClusterId
        {
            get { return fStoreClusterId; }
            set { SetPropertyValue<StoreClusters>("StoreClusterId", ref fStoreClusterId, value); }
        }

        public decimal SellInQuantity
        {
            get { return fSellInQuantity; }
            set { SetPropertyValue<decimal>("SellInQuantity", ref fSellInQuantity, value); }
        }

        public decimal SellOutQuantity
        {
            get { return fSellOutQuantity; }
            set { SetPropertyValue<decimal>("SellOutQuantity", ref fSellOutQuantity, value); }
        }

        /// <summary>
        /// Returns the fetched value. A new object reads 0 until it is saved and reloaded, and
        /// changing the quantities above does not alter it in memory.
        /// </summary>
        [PersistentAlias("fSellOutRate")]
        public decimal SellOutRate => fSellOutRate;
    }
}
