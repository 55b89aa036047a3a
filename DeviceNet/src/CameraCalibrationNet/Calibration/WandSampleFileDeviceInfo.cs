/*
 * Carries identifying strings for the device a wand file was recorded from; every field starts as
 * an empty string, so a fresh instance serializes without nulls.
 */
using CommonNet.Math;

namespace CameraCalibrationNet.Calibration
{
	internal class WandSampleFileDeviceInfo
	{
		public string ModelNumber { get; set; }
		public string SerialNumber { get; set; }
		public string HWVersion { get; set; }
		public string FirmwareVersion { get; set; }
		public string DspVersion { get; set; }
		public string FpgaVersion { get; set; }

		public WandSampleFileDeviceInfo()
		{
			ModelNumber = string.Empty;
			SerialNumber = string.Empty;
			HWVersion = string.Empty;
			FirmwareVersion = string.Empty;
			DspVersion = string.Empty;
			FpgaVersion = string.Empty;
		}
	}
}
