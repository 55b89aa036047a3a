/*
 * Carries a ping result and a 32-bit value named as the inverse of the test data; Result is a
 * public field, while the other member is a property.
 */
using System;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(PingResponseDataFormatter))]
    internal class PingResponseData
    {
        public PingResult Result;
        public UInt32 TestDataInverse { get; set; }

        public PingResponseData()
        {
        }

        public PingResponseData(PingResult result, UInt32 testDataInverse)
        {
            Result = result;
            TestDataInverse = testDataInverse;
        }
    }
}
