/*
 * Plain property bag describing one kind of fidelity card, including its point rate, discount,
 * redemption and voucher links, and flags for enrollment and customer updates, with no logic of
 * its own.
 */
namespace PromoEngine.Fidelity
{
    public class FidelityCardType
    {
        public int FidelityCardTypeId { get; set; }
        public string Name { get; set; }
        public int? CompanyId { get; set; }
        public decimal SpendAmountForPoint { get; set; }
        public decimal Discount { get; set; }
        public bool IsEnabled { get; set; }
        public int? FidelityRedemptionTypeId { get; set; }
        public string Code { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// A null value means the property has no setting; nothing in this class replaces it with a
        /// default.
        /// </summary>
        public int? MaxAllowedPointsPerTransaction { get; set; }
        public string RepositoryType { get; set; }
        public string Prefix { get; set; }
        public int? VoucherGeneratorId { get; set; }
        public decimal? VoucherValue { get; set; }
        public bool CanEnrollVirtual { get; set; }
        public bool CanEnrollCustomer { get; set; }
        public bool CanUpdateCustomer { get; set; }
    }
}
