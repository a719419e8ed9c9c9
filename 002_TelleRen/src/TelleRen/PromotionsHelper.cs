/*
 * Runs an order's lines through a promotion engine and records the engine's effects as discount
 * rows on those lines. Each ApplyPromotionByEngine first removes earlier discounts of the types it
 * writes, using ClearDiscounts. It then builds a ShoppingCart whose items carry the lines' row
 * numbers, runs the engine, and maps each item's effects back to lines by row number through
 * AddDiscount. The first overload covers the whole order and splits out voucher effects; the
 * second covers a given set of lines and writes every effect under one type.
 */
using IPosXPO;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using System;
using System.Collections.Generic;
using System.Linq;
using PromoEngine;

namespace TelleRen
{
    public class PromotionsHelper
    {
        /// <summary>
        /// Each value is stored in OrderDetailDiscounts.DiscountType by its name, and
        /// ClearDiscounts finds rows by comparing that name, so renaming a member leaves stored
        /// rows unmatched.
        /// </summary>
        public enum DiscountTypes { PR, PC, MA, MC, KT, KC, FP, FK, VC }
        /// <summary>
        /// discountType VC - voucher
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="order"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="discountCause"></param>
        /// <param name="discountType"></param>
        public static void ApplyPromotionByEngine(PromoEngine.Engine engine, Orders order, UnitOfWork unitOfWork, DiscountCauses discountCause, DiscountTypes discountType)
        {
            foreach (OrderDetails orderDetail in order.OrderDetailsCollection)
            {
                // Clearing the caller's type and the voucher type first means RowDiscountValue
                // below carries only discounts of other types, and rerunning this method replaces
                // earlier effects instead of adding to them.
                ClearDiscounts(orderDetail, discountType);
                ClearDiscounts(orderDetail, DiscountTypes.VC);
            }

            try
            {
                PromoEngine.ShoppingCart cart = new PromoEngine.ShoppingCart();
                cart.Items = new List<CartItem>();
                if (order.CreateContactId != null)
                    cart.ContactId = order.CreateContactId.ContactId;

                bool canApplyPromotion = true;
                // Only an explicit false turns promotions off; null leaves them on. Lines are
                // still sent to the engine, but with CanApplyPromotions false.
                if (order.IsVoucherCumulative.HasValue && order.IsVoucherCumulative.Value == false)
                    canApplyPromotion = false;

                foreach (var dr in order.OrderDetailsCollection)
                {
                    if (dr.StyleId == null)
                        continue; // daca nu are nr. articol nu aplica promotii

                    PromoEngine.CartItem item = new PromoEngine.CartItem();

                    if (dr.IsOriginalPriceChanged || dr.ApplyPromoEngine == false || canApplyPromotion == false)
                        item.CanApplyPromotions = false;
                    else
                        item.CanApplyPromotions = true;


                    item.Quantity = dr.OrderedQuantity;
                    // Every line with a style must have GrossUnitValueVatIncluded set, because
                    // reading Value of a null nullable throws.
                    item.OriginalUnitValueVatIncluded = dr.GrossUnitValueVatIncluded.Value;
                    item.RowDiscountValue = dr.DiscountValue == null ? 0m : dr.DiscountValue.Value;
                    item.StyleId = dr.StyleId.StyleId;

                    // When the order's VAT was changed, both rates are read for Defaults.CountryId
                    // and passed as fractions, so 19 becomes 0.19. A rate missing for that country
                    // leaves the item's field unset.
                    if (dr.OrderId.OriginalVatChanged)
                    {
                        CountryVats productCountryVat = unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("VatId = ? and CountryId.CountryId = ?", dr.StyleId.ProductId.VatId, Defaults.CountryId));
                        if (productCountryVat != null)
                            item.OriginalVatRate = (decimal)productCountryVat.Rate / 100; 

                        CountryVats documentCountryVat = unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("VatId = ? and CountryId.CountryId = ?", dr.OrderId.VatId, Defaults.CountryId));
                        if (documentCountryVat != null)
                            item.NewVatRate = (decimal)documentCountryVat.Rate / 100;
                    }
                    // The row number is the only link from cart items back to lines after the
                    // engine runs.
                    item.RowNumber = Convert.ToInt32(dr.OrderDetailRowNumber);
                    cart.Items.Add(item);
                }

                if (order.VoucherCode != null)
                {
                    CartVoucher v = new CartVoucher();
                    v.VoucherCode = order.VoucherCode;
                    // A voucher without a value is sent with amount 0.
                    v.Amount = order.VoucherValue == null ? 0m : order.VoucherValue.Value;
                    cart.CartVouchers.Add(v);
                }
                cart.PaybackCard = GetContactPaybackCard(order);
                engine.ApplyPromotions(cart);

                foreach (var dr in order.OrderDetailsCollection)
                {
                    // Lines left out of the cart, such as those without a style, find no item and
                    // are skipped; OrderDetailRowNumber must have a value here.
                    CartItem cartItem = cart.FindByRowNumber((int)dr.OrderDetailRowNumber.Value);
                    if (cartItem == null)
                        continue;

                    if (cartItem.Effects.Count == 0)
                        continue;

                    foreach (PromoEngine.Effect effect in cartItem.Effects)
                    {
                        // Effects of category VRV or VR% that name a trigger voucher code are
                        // stored as VC under the effect's own discount cause id; every other
                        // effect uses the caller's cause and type.
                        if ((effect.EffectCategory == "VRV" || effect.EffectCategory == "VR%") && string.IsNullOrEmpty(effect.TriggerVoucherCode) == false)
                            AddDiscount(unitOfWork, dr, effect.RowDiscountValue, effect.DiscountCauseId, DiscountTypes.VC, effect.PromotionId);
                        else
                            AddDiscount(unitOfWork, dr, effect.RowDiscountValue, discountCause, discountType, effect.PromotionId);
                    }

                    // Overwritten only for lines that received effects; all other lines keep their
                    // own unit value.
                    dr.GrossUnitValueVatIncluded = cartItem.GrossUnitValueVatIncluded;

                }
            }
            finally
            {

            }

        }

        /// <summary>
        /// Get contact payback card and fill fastcash details
        /// </summary>
        public static PaybackCard GetContactPaybackCard(Orders order)
        {
            // Returns null when the order has no contact or the contact has no fidelity card;
            // otherwise it builds a card from the barcode of the first card in the collection.
            PaybackCard paybackCard = null;
            if (order.CreateContactId != null && order.CreateContactId.FidelityCardsCollection.Count > 0)
            {
                FidelityCards fc = order.CreateContactId.FidelityCardsCollection[0];

               paybackCard = new PaybackCard(fc.CardBarcode, "");
            }
            return paybackCard;
        }

        public static void ApplyPromotionByEngine(PromoEngine.Engine engine, Orders order, XPCollection<OrderDetails> orderDetails, UnitOfWork unitOfWork, DiscountCauses discountCause, DiscountTypes discountType)
        {
            // IsVoucherCumulative is nullable, so only an explicit false returns early and null
            // proceeds.
            if (order.IsVoucherCumulative == false)
                return;

            // Unlike the first overload, only the caller's type is cleared, and only on these
            // lines, so existing VC discounts stay.
            foreach (var dr in orderDetails)
                ClearDiscounts(dr, discountType);
            try
            {
                PromoEngine.ShoppingCart cart = new PromoEngine.ShoppingCart();
                cart.Items = new List<CartItem>();
                foreach (var dr in orderDetails)
                {
                    // Excluded lines are left out of the cart entirely rather than sent with
                    // promotions off, and neither row discounts nor a voucher are passed.
                    if (dr.IsOriginalPriceChanged || dr.StyleId == null || dr.ApplyPromoEngine == false)
                        continue;

                    // Each eligible line's order sets ContactId, so the last eligible line decides
                    // it.
                    if (dr.OrderId.CreateContactId != null)
                        cart.ContactId = dr.OrderId.CreateContactId.ContactId;

                    PromoEngine.CartItem item = new PromoEngine.CartItem();
                    item.CanApplyPromotions = true;
                    item.Quantity = dr.OrderedQuantity;
                    item.OriginalUnitValueVatIncluded = dr.GrossUnitValueVatIncluded.Value;
                    item.StyleId = dr.StyleId.StyleId;

                    if (dr.OrderId.OriginalVatChanged)
                    {
                        CountryVats productCountryVat = unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("VatId = ? and CountryId.CountryId = ?", dr.StyleId.ProductId.VatId, Defaults.CountryId));
                        if (productCountryVat != null)
                            item.OriginalVatRate = (decimal)productCountryVat.Rate / 100;

                        CountryVats documentCountryVat = unitOfWork.FindObject<CountryVats>(CriteriaOperator.Parse("VatId = ? and CountryId.CountryId = ?", dr.OrderId.VatId, Defaults.CountryId));
                        if (documentCountryVat != null)
                            item.NewVatRate = (decimal)documentCountryVat.Rate / 100;
                    }
                    item.RowNumber = Convert.ToInt32(dr.OrderDetailRowNumber);
                    cart.Items.Add(item);
                }
                // The payback card comes from the first line's order; with no lines the cart gets
                // no card.
                if (orderDetails.Count > 0)
                    cart.PaybackCard = GetContactPaybackCard(orderDetails[0].OrderId);
                engine.ApplyPromotions(cart);

                foreach (var dr in orderDetails)
                {
                    CartItem cartItem = cart.FindByRowNumber((int)dr.OrderDetailRowNumber.Value);
                    if (cartItem == null)
                        continue;

                    if (cartItem.Effects.Count == 0)
                        continue;

                    foreach (PromoEngine.Effect effect in cartItem.Effects)
                    {
                        // Every effect, voucher-triggered or not, is recorded under the caller's
                        // cause and type.
                        AddDiscount(unitOfWork, dr, effect.RowDiscountValue, discountCause, discountType, effect.PromotionId);
                    }

                    dr.GrossUnitValueVatIncluded = cartItem.GrossUnitValueVatIncluded;

                }
            }
            finally
            {

            }

        }

        public static void AddDiscount(UnitOfWork unitOfWork, OrderDetails orderDetail, decimal discountValue, int discountCauseId, DiscountTypes discountType, int? promotionId)
        {
            // Looks the cause up by key in the same unit of work, then records the discount the
            // same way as the other overload.
            DiscountCauses discountCause = unitOfWork.GetObjectByKey<DiscountCauses>(discountCauseId);
            OrderDetailDiscounts od = new OrderDetailDiscounts(unitOfWork)
            {
                DiscountValue = discountValue,
                PromotionId = promotionId,
                OrderDetailId = orderDetail,
                DiscountCauseId = discountCause,
                DiscountType = discountType.ToString()
            };
            orderDetail.OrderDetailDiscountsCollection.Add(od);
            orderDetail.DiscountValue = (orderDetail.DiscountValue ?? 0) + discountValue;
        }

        public static void AddDiscount(UnitOfWork unitOfWork, OrderDetails orderDetail, decimal discountValue, DiscountCauses discountCause, DiscountTypes discountType, int? promotionId)
        {
            OrderDetailDiscounts od = new OrderDetailDiscounts(unitOfWork)
            {
                DiscountValue = discountValue,
                PromotionId = promotionId,
                OrderDetailId = orderDetail,
                DiscountCauseId = discountCause,
                DiscountType = discountType.ToString()
            };
            orderDetail.OrderDetailDiscountsCollection.Add(od);
            // A null DiscountValue counts as 0. Unlike ClearDiscounts, this leaves the net row
            // value and VAT unchanged.
            orderDetail.DiscountValue = (orderDetail.DiscountValue ?? 0) + discountValue;
        }
        public static void ClearDiscounts(OrderDetails detail, DiscountTypes discountType)
        {
            // Iterates over a copy, so deleting rows does not change the collection being walked.
            OrderDetailDiscounts[] array = detail.OrderDetailDiscountsCollection.ToArray();
            foreach (OrderDetailDiscounts od in array)
                if (od.DiscountType == discountType.ToString())
                {
                    od.Delete();
                    // A null DiscountValue stays null after subtraction. Each removed row
                    // recomputes net value as quantity times gross unit value minus the remaining
                    // discount, then extracts VAT from that figure: net 119 at rate 0.19 gives 119
                    // / 1.19 = 100, and 100 × 0.19 = 19.
                    detail.DiscountValue -= od.DiscountValue;
                    detail.NetRowValueVatIncluded = detail.OrderedQuantity * detail.GrossUnitValueVatIncluded - detail.DiscountValue;
                    detail.VatValue = PromoEngine.Engine.Round(PromoEngine.Engine.Round(detail.NetRowValueVatIncluded.Value / (1 + detail.VatRate.Value)) * detail.VatRate.Value);
                }
            // Child lines are cleared recursively unless their ApplyPromoEngine is false; the
            // parent's totals are not adjusted for what changes in its children.
            foreach (var child in detail.OrderDetailsChildsCollection)
            {
                if (child.ApplyPromoEngine == false)
                    continue;
                ClearDiscounts(child, discountType);
            }
        }
    }
}
