/*
 * Defines the envelope every device reply is read into, whose string code the client treats as
 * success only when it is "0", and an exception that keeps such a code.
 */
using System;

namespace TelleRen.Payments
{
    public class CashmaticResponseContent<T>
    {
        public string code { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }

    public class CashmaticException : Exception
    {
        public string code { get; set; }
        public string message { get; set; }

        public CashmaticException(string code, string message) : base(message)
        {
            this.code = code;
            this.message = message;
        }
    }
}
