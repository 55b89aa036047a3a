/*
 * Pairs a ping type with a 32-bit test word; the second constructor sets both, while the
 * parameterless one leaves them at their defaults.
 */
using System;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(PingDataFormatter))]
    internal class PingData
    {
        public PingType PingType { get; set; }
        public UInt32 TestData { get; set; }

        public PingData()
        {
        }

        public PingData(PingType pingType, UInt32 testData)
        {
            PingType = pingType;
            this.TestData = testData;
        }
    }
}
