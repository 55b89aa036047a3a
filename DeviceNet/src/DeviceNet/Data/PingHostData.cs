/*
 * Holds a response flag and a 32-bit test word for a host ping; the parameterless constructor
 * leaves them false and zero.
 */
using System;
using DeviceNet.Messaging;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(Formatters.PingHostDataFormatter))]
    internal class PingHostData
    {
        public bool IsResponse { get; set; }
        public UInt32 TestWord { get; set; }

        public PingHostData()
        {
        }

        public PingHostData(bool isResponse, UInt32 testWord)
        {
            IsResponse = isResponse;
            TestWord = testWord;
        }
    }
}
