/*
 * Holds the fidelity card data a Contact can carry: the owning contact, the card type, the
 * barcode, an enabled flag, and the activation and pending-request times.
 */
using System;

 /** 
  *	Represents the business entity FidelityCard.
  **/
namespace TelleRen
{
    public class FidelityCard
    {
    		public Guid ContactId{ get; set; }
    		public int FidelityCardTypeId{ get; set; }
    		public string CardBarcode{ get; set; }
    		public bool IsEnabled{ get; set; }
    		public int? ActivationStoreId{ get; set; }
    		public DateTime? ActivationTime{ get; set; }
    		public DateTime? PendingRequestTime{ get; set; }

    }
}
