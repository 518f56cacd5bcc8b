/*
 * Declares TransactionException, an Exception subclass whose three constructors (empty, message,
 * message with inner exception) forward their arguments to Exception unchanged.
 */
using System;

namespace Ralnevan.Communication.Protocol
{
    /// <summary>
    /// Исключение, порождаемое при выполнении транзакции.
    /// </summary>
    public class TransactionException : Exception
    {
        public TransactionException()
        {
        }

        public TransactionException(string message) : base(message)
        {
        }

        public TransactionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
