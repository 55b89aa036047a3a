/*
 * Picks the concrete device class from a description's model type: GCH100 gets a GCHawk, FF100
 * gets a Falcon, and any other model gets a generic Device.
 */
using DeviceNet.Data;

namespace DeviceNet.Devices
{
    internal static class DeviceFactory
    {
        public static IDevice CreateDevice(DeviceInfo deviceInfo)
        {
            // Product type is passed only to the GCHawk and Falcon constructors, because Device
            // works out its own.
            var productType = deviceInfo.GetDeviceProductType();
            var modelType = deviceInfo.GetDeviceModelType();

            switch (modelType)
            {
                case DeviceModelType.GCH100:
                    return new GCHawk(deviceInfo, productType, modelType);

                case DeviceModelType.FF100:
                    return new Falcon(deviceInfo, productType, modelType);

                default:
                    return new Device(deviceInfo);
            }
        }
    }
}
