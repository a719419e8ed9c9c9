/*
 * Pairs one store with one product subfamily in a row keyed by a database-assigned int, linked to
 * both sides through named associations. Only the pairing is stored; nothing in this class stops
 * the same store and subfamily from being recorded twice.
 */
using DevExpress.Xpo;

namespace IPosXPO
{
    public class StoreProductSubfamilyExclusions : XPLiteObject
    {
        /// <summary>
        /// These backing fields use lower camel case instead of the f prefix used elsewhere.
        /// SetPropertyValue is keyed by the property name, not the field name.
        /// </summary>
        private int storeProductSubfamilyExclusionId;
        private Stores storeId;
        private ProductSubfamilies productSubfamilyId;

        public StoreProductSubfamilyExclusions(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        [Key(true)]
        public int StoreProductSubfamilyExclusionId
        {
            get { return storeProductSubfamilyExclusionId; }
            set { SetPropertyValue("StoreProductSubfamilyExclusionId", ref storeProductSubfamilyExclusionId, value); }
        }

        [Association("StoreProductSubfamilyExclusionsReferencesStores")]
        public Stores StoreId
        {
            get { return storeId; }
            set { SetPropertyValue<Stores>("StoreId", ref storeId, value); }
        }

        [Association("StoreProductSubfamilyExclusionsReferencesProductSubfamilies")]
        public ProductSubfamilies ProductSubfamilyId
        {
            get { return productSubfamilyId; }
            set { SetPropertyValue<ProductSubfamilies>("ProductSubfamilyId", ref productSubfamilyId, value); }
        }
    }
}
