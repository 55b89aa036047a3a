/*
 * Treats two device-info objects as the same device when product name, serial number and model
 * number all match, and exposes one shared static instance through Default for lookups such as
 * FindIndex.
 */
using System.Collections.Generic;

namespace DeviceNet.Data
{
    internal class DeviceInfoEqualityComparer : IEqualityComparer<IDeviceInfo>
    {
        public static DeviceInfoEqualityComparer Default
        {
            get { return comparer; }
        }
        private static readonly DeviceInfoEqualityComparer comparer = new DeviceInfoEqualityComparer();

        public bool Equals(IDeviceInfo x, IDeviceInfo y)
        {
            if (x == null && y == null)
                return true;

            if (x == null || y == null)
                return false;

            if (x.ProductName == y.ProductName &&
                x.SerialNumber == y.SerialNumber &&
                x.ModelNumber == y.ModelNumber)
                return true;

            return false;
        }

        public int GetHashCode(IDeviceInfo obj)
        {
            var hCode = obj.SerialNumber.GetHashCode();
            // Hashes only serial and model, a subset of what Equals checks, so equal objects hash
            // alike; + binds tighter than ^, giving (h × 33) ^ modelHash with wraparound, and a
            // null SerialNumber or ModelNumber throws here.
            return (hCode << 5) + hCode ^ obj.ModelNumber.GetHashCode();
        }
    }
}
