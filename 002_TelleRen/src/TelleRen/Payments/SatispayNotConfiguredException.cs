using System;

namespace TelleRen.Payments
{
    /// <summary>
    /// A payment service whose endpoint setting is missing or not a valid address.
    /// </summary>
    public class SatispayNotConfiguredException : Exception
    {
        public SatispayNotConfiguredException(string message) : base(message)
        {
        }
    }
}
