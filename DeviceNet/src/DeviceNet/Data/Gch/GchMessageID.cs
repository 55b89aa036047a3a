/*
 * Wand channel message ids as 16-bit constants.
 */
namespace DeviceNet.Data.Gch
{
    internal static class GchMessageID
    {
		#region Wand Channel Messages
        public const ushort WandSampleData = 0x3C;
        public const ushort CalibrationFinished = 0x3D;
		public const ushort StartCalibration = 0x22F;
        public const ushort StopCalibration = 0x230;
        public const ushort ProcessFloorWand = 0x231;
        /// <summary>
        /// Equals ProcessFloorWand plus 0x1000, the offset that a response id adds to its request
        /// id.
        /// </summary>
        public const ushort ProcessFloorWandResponse = 0x1231;
		#endregion
    }
}
