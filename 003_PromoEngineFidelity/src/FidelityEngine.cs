/*
 * Abstract base that concrete fidelity engines derive from. Engines get the store, register and
 * store connection string as settable properties, and must implement contact lookup, card info,
 * point collection, redemption, and their reversals and refunds. Only GetFidelityRedemptionRules
 * has a body here. It reads the redemption rules of a card's type straight from the store database
 * through RemoteConnectionString, so that string must be set before the call. CardType is left to
 * each engine and is not read by the code here.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace PromoEngine.Fidelity
{
    /// <summary>
    /// Base of the fidelity engines the POS loads: the store and register it runs for, the store
    /// database, and the operations each engine implements against its loyalty system.
    /// </summary>
    public abstract class FidelityEngine
    {
        public int StoreId { get; set; }
        public int CashRegister { get; set; }
        public string RemoteConnectionString { get; set; }

        protected abstract string CardType { get; }

        public abstract FidelityResponse GetContact(string barcode);
        public abstract FidelityResponse GetLoyaltyContact(Contact contact);
        public abstract FidelityResponse GetCardInfo(string barcode);
        public abstract FidelityResponse AddPoints(ShoppingCart shoppingCart, int extraPoints, DateTime? pointsBlockedUntil, decimal pointsMultiplier = 1.0M);
        public abstract FidelityResponse AddPoints(string barcode, int points);
        public abstract FidelityResponse ProcessPromotionEvent(ShoppingCart shoppingCart, int pointsAmount);
        public abstract FidelityResponse ReverseRedemption(int redemptionNumber, DateTime redemptionDateTime);
        public abstract FidelityResponse RedeemPoints(string authentication, int pointsAmount, decimal totalAmount, decimal totalVatValue, int transactionNumber, DateTime transactionDateTime, Guid? iposReceiptId);
        public abstract FidelityResponse RefundPromotionEvent(ShoppingCart shoppingCart, int pointsAmount);
        public abstract FidelityResponse RefundPurchaseEvent(ShoppingCart shoppingCart, int pointsAmount);
        public abstract FidelityResponse ReverseCollectEvent(string cardNumber, int collectionNumber, DateTime collectionDateTime);

        /// <summary>
        /// The redemption rules of the card's type whose points the card reaches with points less
        /// usedPoints, or every rule of the type when getRulesNotReached, fewest points first.
        /// </summary>
        public virtual List<RedemptionRule> GetFidelityRedemptionRules(string barcode, int points, int? usedPoints, bool getRulesNotReached)
        {
            List<RedemptionRule> rules = new List<RedemptionRule>();
            // Each call opens a fresh connection, and the using block closes it even when the
            // query throws.
            using (SqlConnection connection = new SqlConnection(RemoteConnectionString))
            {
                connection.Open();
                // The join finds the card's type from its barcode, so an unknown barcode returns
                // an empty list, and a barcode on several cards returns each rule once per card.
                // @AllRules = 1 switches the points filter off. Rows come back sorted by Points,
                // ascending.
                SqlCommand command = new SqlCommand(
                    "SELECT R.FidelityRedemptionRuleId, R.FidelityCardTypeId, R.Description, R.Points, R.DiscountValue " +
                    "FROM FidelityRedemptionRules R JOIN FidelityCards FC ON FC.FidelityCardTypeId = R.FidelityCardTypeId " +
                    "WHERE FC.CardBarcode = @Barcode AND (@AllRules = 1 OR R.Points <= @AvailablePoints) ORDER BY R.Points", connection);
                command.Parameters.AddWithValue("@Barcode", barcode);
                command.Parameters.AddWithValue("@AllRules", getRulesNotReached ? 1 : 0);
                // A null usedPoints counts as 0. For example, points 500 and usedPoints 120
                // compare rules against 380, so a 400-point rule is left out unless
                // getRulesNotReached is true.
                command.Parameters.AddWithValue("@AvailablePoints", points - (usedPoints ?? 0));
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert throws InvalidCastException on a DBNull id, Points or
                        // DiscountValue. A null Description becomes null through the as cast.
                        rules.Add(new RedemptionRule
                        {
                            FidelityRedemptionRuleId = Convert.ToInt32(reader["FidelityRedemptionRuleId"]),
                            FidelityCardTypeId = Convert.ToInt32(reader["FidelityCardTypeId"]),
                            Description = reader["Description"] as string,
                            Points = Convert.ToInt32(reader["Points"]),
                            DiscountValue = Convert.ToDecimal(reader["DiscountValue"])
                        });
                    }
                }
            }
            return rules;
        }
    }
}
