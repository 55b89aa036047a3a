/*
 * Outcome codes that StringEnumConverter writes and reads by name; UnknownError is the zero
 * default, so a field never set reads as UnknownError.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneTo.DownloadManager.Domain.Communication
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionResult
    {
        UnknownError,
        Success,
        EnvironmentVariableError,
        ExeNotExistError,
        ProcessStartError,
        ConnectionError,
        InvalidApplicationIdError,
        InvalidDllVersionError,
        InvalidApplicationVersionError,
        InvalidMetadataError
    }
}
