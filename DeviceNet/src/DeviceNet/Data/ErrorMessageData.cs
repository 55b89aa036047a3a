/*
 * Holds an error message's transaction ID, numeric code and severity, and renders the code as a
 * letter followed by the code's last two decimal digits.
 */
using System;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(ErrorMessageFormatter))]
    internal class ErrorMessageData
    {
        public UInt32 TransactionID { get; set; }
        public UInt32 ErrorCode { get; set; }
        public ErrorSeverity Severity { get; set; }
        public string ErrorString
        {
            get
            {
                UInt32 baseAscii = 64; //64 + 1 = A, 64 + 2 = B

                //Hundred's place defines our letter
                UInt32 letterIndex = ErrorCode / 100U;
                // Example: ErrorCode 205 gives letterIndex 2 and remainder 5, so the string is
                // "B5"; the remainder is not zero-padded, and codes under 100 get char 64, '@'.
                UInt32 remainder = ErrorCode - (letterIndex * 100);

                string remStr = Convert.ToString(remainder);
                string letterStr = Convert.ToString((char)(letterIndex + baseAscii));

                //Post-pended with remainder as string base 10
                return (letterStr + remStr);
            }
        }

        public ErrorMessageData() { }
    }
}
