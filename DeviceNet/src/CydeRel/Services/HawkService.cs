/*
 * Defines the payloads exchanged with the calibration service and a client whose methods each call
 * one endpoint under api/v1/Hawk through the base class's Get and Post. Request objects are posted
 * as JSON, and replies are deserialized into the result classes here. The CalibrationId string in
 * StartCalibration's reply has the same type as the value that the string overload of
 * GetCalibration sends as a query parameter.
 */
using System;
using System.Threading.Tasks;

using CameraCalibrationNet.Calibration;

namespace CydeRel.Services {
    /// <summary>
    /// Serialized to JSON by Post, so its property names become the JSON keys sent to the service.
    /// </summary>
    internal class CalibrationInfo {
        public string Token { get; set; }
        public WandSampleFile CalibrationWand { get; set; }
    }

    public class CalibrationRequestResult {
        public string CalibrationId { get; set; }
        public CalibrationResult CalibrationResult { get; set; }
    }

    public class CalibrationHeightResult {
        /// <summary>
        /// Nullable, so a missing or null height in the JSON reply stays null instead of becoming
        /// 0.
        /// </summary>
        public double? HeightMM { get; set; }
        public string Error { get; set; }
        public string HeightFriendly { get; set; }
    }

    public class CalibrationResult {
        public string Status { get; set; }
        public string File { get; set; }
    }

    internal class HawkService : BaseApiService {
        public HawkService(IHttpServiceConfiguration configuration) : base(configuration) { }

        public async Task<CalibrationResult> GetCalibration(CalibrationInfo info) {
            return await Post<CalibrationResult>("api/v1/Hawk", info);
        }

        public async Task<uint> Ping() {
            // Expects the reply body to be a bare JSON number that fits in a uint.
            return await Get<uint>("api/v1/Hawk/ping");
        }

        public async Task<CalibrationRequestResult> StartCalibration(CalibrationInfo info) {
            return await Post<CalibrationRequestResult>("api/v1/Hawk/request-calibration", info);
        }

        public async Task<CalibrationResult> GetCalibration(string calibrationId) {
            // The id is appended exactly as given, so it must already be valid inside a query
            // string.
            return await Get<CalibrationResult>("api/v1/Hawk?calibrationId=" + calibrationId);
        }

        public async Task<CalibrationHeightResult> GetMostRecentSuccessfulCalibrationHeight(string modelNumber, string deviceSerial) {
            // Both values are appended exactly as given, so neither may contain characters such as
            // & or =, which would split the query.
            return await Get<CalibrationHeightResult>("api/v1/Hawk/request-calibration-mm?ModelNumber=" + modelNumber + "&DeviceSerial=" + deviceSerial);
        }
    }
}
