/*
 * A GCHawk variant that behaves identically except that it reports IsFalcon as true.
 */
using DeviceNet.Data;

namespace DeviceNet.Devices
{
    internal class Falcon : GCHawk
    {
        public Falcon(DeviceInfo deviceInfo, DeviceProductType productType, DeviceModelType modelType)
            : base(deviceInfo, productType, modelType)
        {
        }

        public override bool IsFalcon => true;
    }
}
