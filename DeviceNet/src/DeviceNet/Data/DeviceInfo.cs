/*
 * Carries the five identity strings read from a device-info payload and maps the product and model
 * strings onto enum values. Strings start empty, so the mappings and the equality comparer never
 * meet null on a fresh instance, and its formatter only reads.
 */
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(DeviceInfoFormatter))]
    internal class DeviceInfo : IDeviceInfo
    {
        public string ProductName { get; set; }        
        public string SerialNumber { get; set; }        
        public string ModelNumber { get; set; }        
        public string DateOfManufacture { get; set; }        
        public string HWVersion { get; set; }        

        public DeviceInfo()
        {
            ProductName = string.Empty;
            SerialNumber = string.Empty;
            ModelNumber = string.Empty;
            DateOfManufacture = string.Empty;
            HWVersion = string.Empty;
        }

        //When crossing over to Windows, we need to convert into our enum types
        public DeviceProductType GetDeviceProductType()
        {
            // Matching is exact and case-sensitive: "GCHawk" maps to GCHawk, while "gchawk", the
            // empty default or any other text gives Unknown.
            switch (ProductName)
            {
                case "GCHawk":
                    return DeviceProductType.GCHawk;
                case "Falcon":
                    return DeviceProductType.Falcon;
            }
            return DeviceProductType.Unknown;
        }

        public DeviceModelType GetDeviceModelType()
        {
            // Same exact match on ModelNumber: "FF100" gives FF100, but "FF100 " with a trailing
            // space gives Unknown.
            switch (ModelNumber)
            {
                case "GCH100":
                    return DeviceModelType.GCH100;
                case "FF100":
                    return DeviceModelType.FF100;
            }
            return DeviceModelType.Unknown;
        }
    }
}
