using System;

namespace DeviceNet.Data.Gch
{
    /// <summary>
    /// Runtime version definition of a GCHawk..
    /// </summary>
    internal sealed class GchVersionData
    {
        /// <summary>
        /// Raw Tiva MCU firmware version (lower 32 bits).
        /// </summary>
        public UInt32 TivaFirmwareVersion { get; set; }

        /// <summary>
        /// Sets/Gets the Tiva MCU firmware version object.
        /// </summary>
        public string TivaVersion
        {
            get
            {
                return TivaMajorVersion.ToString() + "." +
                TivaMinorVersion.ToString() + "." +
                TivaReleaseVersion.ToString() + "." +
                TivaBuildNumber.ToString();
            }
            set
            {
                // Empty segments are dropped, so "1..2" parses as "1.2". A non-numeric segment
                // throws FormatException after the old value is already cleared.
                string[] strs = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                // Clears both fields first, so any segment left out of the string reads back as 0.
                TivaFirmwareVersion = 0; //Always delete the entire pre-existing version number here..
                TivaBuildNumber = 0;

                if (strs.Length >= 1)
                    TivaFirmwareVersion = (Convert.ToUInt32(strs[0]) << 24);
                if (strs.Length >= 2)
                    TivaFirmwareVersion |= ((Convert.ToUInt32(strs[1]) << 16) & 0x00FF0000);
                if (strs.Length >= 3)
                    TivaFirmwareVersion |= (Convert.ToUInt32(strs[2]) & 0x0000FFFF);
                if (strs.Length >= 4)
                    TivaBuildNumber = Convert.ToUInt32(strs[3]);
            }
        }

        /// <summary>
        /// Tiva MCU firmware build number (upper 32 bits).  This value is not broken down in the same way at the firmware version...
        /// </summary>
        public UInt32 TivaBuildNumber { get; set; }

        /// <summary>
        /// Raw Dsp firmware version for the GChawk..
        /// </summary>
        public UInt32 DspFirmwareVersion { get; set; }

        /// <summary>
        /// Sets/Gets the Dsp firmware version object.
        /// </summary>
        public string DspVersion
        {
            get
            {
                return DspMajorVersion + "." +
                DspMinorVersion + "." +
                DspReleaseVersion + "." +
                DspBuildNumber;
            }
            set
            {
                // Each byte setter below only ORs bits in, so the word must be zeroed first or old
                // bits would mix with the new ones.
                string[] strs = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                DspFirmwareVersion = 0; //Always delete the entire pre-existing version number here...

                if (strs.Length >= 1)
                    DspMajorVersion = Convert.ToByte(strs[0]);
                if (strs.Length >= 2)
                    DspMinorVersion = Convert.ToByte(strs[1]);
                if (strs.Length >= 3)
                    DspReleaseVersion = Convert.ToByte(strs[2]);
                if (strs.Length >= 4)
                    DspBuildNumber = Convert.ToByte(strs[3]);                
            }
        }


        /// <summary>
        /// Raw Radio firmware version for the GChawk
        /// </summary>
        public UInt32 RadioFirmwareVersion { get; set; }


        /// <summary>
        /// Sets/Gets the Radio firmware version object.
        /// </summary>
        public string RadioVersion
        {
            get
            {
                return RadioMajorVersion + "." +
                RadioMinorVersion + "." +
                RadioReleaseVersion;
            }
            set
            {
                // Radio has three parts only: a fourth segment is ignored.
                string[] strs = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                RadioFirmwareVersion = 0; //Always delete the entire pre-existing version number here...

                if (strs.Length >= 1)
                    RadioFirmwareVersion = (Convert.ToUInt32(strs[0]) << 24);
                if (strs.Length >= 2)
                    RadioFirmwareVersion |= ((Convert.ToUInt32(strs[1]) << 16) & 0x00FF0000);
                if (strs.Length >= 3)
                    RadioFirmwareVersion |= (Convert.ToUInt32(strs[2]) & 0x0000FFFF);
                
            }
        }


        /// <summary>
        /// Raw Fpga firmware version..
        /// </summary>
        public UInt32 FpgaFirmwareVersion { get; set; }

        /// <summary>
        /// Sets/Gets the Fpga firmware version object.
        /// </summary>
        public string FpgaVersion
        {
            get
            {
                return FpgaMajorVersion + "." +
               FpgaMinorVersion + "." +
               FpgaReleaseVersion + "." +
               FpgaBuildNumber;
            }
            set
            {
                // Same layout and rules as the Dsp version: four bytes, each segment from 0 to
                // 255.
                string[] strs = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                FpgaFirmwareVersion = 0; //Always delete the entire pre-existing version number here...

                if (strs.Length >= 1)
                    FpgaMajorVersion = Convert.ToByte(strs[0]);
                if (strs.Length >= 2)
                    FpgaMinorVersion = Convert.ToByte(strs[1]);
                if (strs.Length >= 3)
                    FpgaReleaseVersion = Convert.ToByte(strs[2]);
                if (strs.Length >= 4)
                    FpgaBuildNumber = Convert.ToByte(strs[3]);
            }
        }

        /// <summary>
        /// Getter for Tiva Major Version
        /// </summary>
        public byte TivaMajorVersion
        {
            get { return (byte)((TivaFirmwareVersion >> 24) & 0xFF); }
        }

        /// <summary>
        /// Getter for Tiva Minor Version
        /// </summary>
        public byte TivaMinorVersion
        {
            get { return (byte)((TivaFirmwareVersion >> 16) & 0xFF); }
        }

        /// <summary>
        /// Getter for Tiva Release Version
        /// </summary>
        public UInt16 TivaReleaseVersion
        {
            // The release is the whole low 16 bits, unlike Dsp and Fpga, which split them into
            // release and build bytes.
            get { return (UInt16)((TivaFirmwareVersion) & 0xFFFF); }
        }

        /// <summary>
        /// Getter / Setter for Major Version
        /// </summary>
        public byte DspMajorVersion
        {
            get { return (byte)(((DspFirmwareVersion >> 24) & 0xFF)); }
            // The setter ORs into the word and never clears it. Setting a smaller value after a
            // larger one leaves the old bits set.
            set { DspFirmwareVersion |= (((UInt32)value << 24) & 0xFF000000); }
        }

        /// <summary>
        /// Getter / Setter for Minor Version
        /// </summary>
        public byte DspMinorVersion
        {
            get { return (byte)(((DspFirmwareVersion >> 16) & 0xFF)); }
            // OR-only, like every Dsp and Fpga setter; zero DspFirmwareVersion before writing new
            // parts.
            set { DspFirmwareVersion |= ((UInt32)value << 16) & 0x00FF0000; }
        }

        /// <summary>
        /// Getter / Setter for Release Version
        /// </summary>
        public byte DspReleaseVersion
        {
            get { return (byte)(((DspFirmwareVersion >> 8) & 0xFF)); }
            set { DspFirmwareVersion |= (((UInt32)value << 8) & 0x0000FF00); }
        }

        /// <summary>
        /// Getter / Setter for BuildNumber
        /// </summary>
        public byte DspBuildNumber
        {
            get { return (byte)(((DspFirmwareVersion >> 0) & 0xFF)); }
            set { DspFirmwareVersion |= (((UInt32)value << 0) & 0x000000FF); }
        }

        /// <summary>
        /// Getter for Radio Major Version
        /// </summary>
        public byte RadioMajorVersion
        {
            // Casting to byte keeps only the low 8 bits, the same as masking with 0xFF.
            get { return (byte)((RadioFirmwareVersion >> 24)); }
        }

        /// <summary>
        /// Getter for Radio Minor Version
        /// </summary>
        public byte RadioMinorVersion
        {
            get { return (byte)((RadioFirmwareVersion >> 16) & 0xFF); }
        }

        /// <summary>
        /// Getter for Radio Release Version
        /// </summary>
        public UInt16 RadioReleaseVersion
        {
            // Casting to UInt16 keeps the low 16 bits.
            get { return ((UInt16)RadioFirmwareVersion); }
        }

        /// <summary>
        /// Getter / Setter for Major Version
        /// </summary>
        public byte FpgaMajorVersion
        {
            get { return (byte)(((FpgaFirmwareVersion >> 24) & 0xFF)); }
            // OR-only: assign FpgaFirmwareVersion 0 before setting new parts.
            set { FpgaFirmwareVersion |= (((UInt32)value << 24) & 0xFF000000); }
        }

        /// <summary>
        /// Getter / Setter for Minor Version
        /// </summary>
        public byte FpgaMinorVersion
        {
            get { return (byte)(((FpgaFirmwareVersion >> 16) & 0xFF)); }
            set { FpgaFirmwareVersion |= ((UInt32)value << 16) & 0x00FF0000; }
        }

        /// <summary>
        /// Getter / Setter for Release Version
        /// </summary>
        public byte FpgaReleaseVersion
        {
            get { return (byte)(((FpgaFirmwareVersion >> 8) & 0xFF)); }
            set { FpgaFirmwareVersion |= (((UInt32)value << 8) & 0x0000FF00); }
        }

        /// <summary>
        /// Getter / Setter for BuildNumber
        /// </summary>
        public byte FpgaBuildNumber
        {
            get { return (byte)(((FpgaFirmwareVersion >> 0) & 0xFF)); }
            set { FpgaFirmwareVersion |= (((UInt32)value << 0) & 0x000000FF); }
        }


        public GchVersionData()
        {

        }

        /// <summary>
        /// Compare version numbers
        /// </summary>
        public int TivaVersionCompareTo(GchVersionData verData)
        {
            return TivaVersionCompareTo(
                verData.TivaMajorVersion,
                verData.TivaMinorVersion,
                verData.TivaReleaseVersion,
                verData.TivaBuildNumber);
        }


        /// <summary>
        /// Compares the major, minor, release, and build versions of the GCHawk to 
        /// the major, minor, release and build values passed in.
        /// </summary>
        public int TivaVersionCompareTo(byte majorVersion, byte minorVersion, UInt16 releaseVersion, UInt32 buildNumber)
        {
            // Compares part by part, most significant part first. Returns a negative number, zero
            // or a positive number when this version is lower, equal or higher.
            int comp;

            comp = TivaMajorVersion.CompareTo(majorVersion);
            if (comp != 0)
                return comp;

            comp = TivaMinorVersion.CompareTo(minorVersion);
            if (comp != 0)
                return comp;

            comp = TivaReleaseVersion.CompareTo(releaseVersion);
            if (comp != 0)
                return comp;

            // The build number decides only when major, minor and release are all equal.
            comp = TivaBuildNumber.CompareTo(buildNumber);
            return comp;
        }

        /// <summary>
        /// Compare version numbers
        /// </summary>
        public int DspVersionCompareTo(GchVersionData verData)
        {            
            return DspVersionCompareTo(
                verData.DspMajorVersion,
                verData.DspMinorVersion,
                verData.DspReleaseVersion,
                verData.DspBuildNumber);
        }

        /// <summary>
        /// Compares the major, minor, release, and build versions of the GCHawk to 
        /// the major, minor, release and build values passed in.
        /// </summary>
        public int DspVersionCompareTo(byte majorVersion, byte minorVersion, byte releaseVersion, byte buildNumber)
        {
            int comp;

            comp = DspMajorVersion.CompareTo(majorVersion);
            if (comp != 0)
                return comp;

            comp = DspMinorVersion.CompareTo(minorVersion);
            if (comp != 0)
                return comp;

            comp = DspReleaseVersion.CompareTo(releaseVersion);
            if (comp != 0)
                return comp;

            comp = DspBuildNumber.CompareTo(buildNumber);
            return comp;
        }

        /// <summary>
        /// Compare version numbers
        /// </summary>
        public int RadioVersionCompareTo(GchVersionData verData)
        {
            return RadioVersionCompareTo(
                verData.RadioMajorVersion,
                verData.RadioMinorVersion,
                verData.RadioReleaseVersion);
        }

        /// <summary>
        /// Compares the major, minor and release versions of the GCHawk to 
        /// the major, minor and release values passed in.
        /// </summary>
        public int RadioVersionCompareTo(byte majorVersion, byte minorVersion, UInt16 releaseVersion)
        {
            // The Radio version has no build number, so three parts decide the comparison.
            int comp;

            comp = RadioMajorVersion.CompareTo(majorVersion);
            if (comp != 0)
                return comp;

            comp = RadioMinorVersion.CompareTo(minorVersion);
            if (comp != 0)
                return comp;

            comp = RadioReleaseVersion.CompareTo(releaseVersion);
            return comp;
        }


        /// <summary>
        /// Compare version numbers
        /// </summary>
        public int FpgaVersionCompareTo(GchVersionData verData)
        {
            return FpgaVersionCompareTo(
                verData.FpgaMajorVersion,
                verData.FpgaMinorVersion,
                verData.FpgaReleaseVersion,
                verData.FpgaBuildNumber);
        }

        /// <summary>
        /// Compares the major, minor, release, and build versions of the GCHawk to 
        /// the major, minor, release and build values passed in.
        /// </summary>
        public int FpgaVersionCompareTo(byte majorVersion, byte minorVersion, byte releaseVersion, byte buildNumber)
        {
            int comp;

            comp = FpgaMajorVersion.CompareTo(majorVersion);
            if (comp != 0)
                return comp;

            comp = FpgaMinorVersion.CompareTo(minorVersion);
            if (comp != 0)
                return comp;

            comp = FpgaReleaseVersion.CompareTo(releaseVersion);
            if (comp != 0)
                return comp;

            comp = FpgaBuildNumber.CompareTo(buildNumber);
            return comp;
        }
    }
}
