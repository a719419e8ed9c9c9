/*
 * Helpers for product codes: one renders a number as a four-character base-36 code, the other
 * computes the EAN-13 check digit of a twelve-digit code.
 */
using System;


namespace TelleRen
{
   public abstract class ProductOperations
    {
        
        /// <summary>
        /// Takes remainders by 36 from the low end, prepends each character from CharSetCode, then
        /// pads with zeros and keeps the last four: 100 gives "2S", then "002S". Values of
        /// 1,679,616 (36^4) and above lose their high characters, and negative input returns "-1".
        /// </summary>
        public static string Base10ToBase36(long barCode)
        {
            if (barCode < 0)
            {
              
                return "-1";
            }
            string result = string.Empty;
            int baseLength = CharSetCode.Length;
            do
            {
                int rem = Convert.ToInt32(barCode % baseLength);
                result = CharSetCode.Substring(rem, 1) + result;
                barCode /= baseLength;
            }
            while (barCode != 0);

            result = "0000" + result;
            return result.Substring(result.Length - 4, 4);
        }

        /// <summary>
        /// Index 24 holds '-', so a base-36 digit of 24 is written '-'.
        /// </summary>
        public const string CharSetCode = "0123456789ABCDEFGHIJKLMN-PQRSTUVWXYZ";

        public static int GetEan13Checkdigit(string data)
        {
            int sum;
            if (data.Length != 12 && data.Length != 13)
                throw new Exception("The barcode length is not valid for ean13");
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] < '0' || data[i] > '9')
                    throw new Exception("The barcode must be numeric");
            }
            // Only the first twelve digits are summed, so a thirteenth digit is checked as numeric
            // but otherwise ignored.
            sum = 0;
            // Odd indexes (from the right of the twelve data digits, the first) weigh 3, even 1; a sum
            // of 47 gives 3.
            for (int i = 11; i >= 0; i--)
            {
                int number = data[i] - '0';
                if ((i & 1) == 1)
                    sum += number * 3;
                else
                    sum += number;
            }
            int cd = sum % 10;
            return cd == 0 ? 0 : 10 - cd;
        }
    }
}
