/*
 * Carries one transaction ID for its formatter's message; the parameterless constructor leaves it
 * at zero.
 */
using System;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(ErrorMessageAckFormatter))]
    internal class ErrorMessageAckData
    {
        public UInt32 TransactionID { get; set; }

        public ErrorMessageAckData(UInt32 transactionID)
        {
            this.TransactionID = transactionID;
        }

        public ErrorMessageAckData() { }
    }
}
