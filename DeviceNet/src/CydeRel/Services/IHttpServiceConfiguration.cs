/*
 * Chooses the base address of the calibration service. It starts from the test address and then
 * reads a JSON config file in Unity's persistent data folder, whose ServerEndpoint value can
 * switch to the dev, test or production address or name an absolute URL directly. All of this runs
 * once, inside the constructor. Any exception while reading, such as a missing file or bad JSON,
 * is only logged, and the address already set stays in place.
 */
using System;
using System.IO;

using Newtonsoft.Json;

namespace CydeRel.Services {
    public interface IHttpServiceConfiguration {
        string ServiceBaseUrl { get; }
    }
    public class HttpServiceConfiguration : IHttpServiceConfiguration {
        private const string ProductionServiceMainUrl = "https://cv.calibration.example/";
        private const string TestServiceTestUrl = "https://staging.calibration.example/";
        private const string DevServiceTestUrl = "http://devserver.example/HawkCal/";
        private const string DevTextValue = "dev";
        private const string TestTextValue = "test";
        private const string ProdTextValue = "prod";

        /// <summary>
        /// Fallback address, used when there is no config file, when the file fails to load or when
        /// the file's value is not recognized.
        /// </summary>
        private readonly string defaultServiceUrl = TestServiceTestUrl;

        public HttpServiceConfiguration() {
            // Set before the file is read, so a failed read still leaves a usable address.
            ServiceBaseUrl = defaultServiceUrl;
            DetermineServerEndpointFromConfigurationFile();
        }

        public string ServiceBaseUrl { get; private set; }

        private void DetermineServerEndpointFromConfigurationFile() {
            try {
                GlobalVariablesManager.EnsureCalibrationFolderExists();
                // The file name is ConfigFileName followed by FileFormat, inside Unity's
                // persistent data folder.
                var configPath = Path.Combine(UnityEngine.Application.persistentDataPath, UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);

                if (File.Exists(configPath)) {

                    // Deserialize File to object
                    var jsonContent = File.ReadAllText(configPath);
                    var config = JsonConvert.DeserializeObject<ConfigurationDataModel>(jsonContent);

                    // A file whose JSON is the literal null deserializes to null, and the current
                    // address is then kept.
                    if (config != null) {
                        // Override Constant URL Value with the Endpoint read from the file:
                        DetermineSeverEndpoint(config.ServerEndpoint);
                        LogProcessor.Log("HttpServiceConfiguration", "Config file read: server endpoint = " +
                            ServiceBaseUrl + " => " + configPath, false);
                    }
                } else {
                    // Thrown only so that a missing file is logged by the shared handler below.
                    // The exception never leaves the constructor.
                    throw new FileNotFoundException(
                            "Unable to find the file: " + UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);
                }
            }
            catch (Exception ex) {
                LogProcessor.Log("HttpServiceConfiguration", "Failed get config file: " + ex.Message, false);
            }
        }

        // Method to adjust the URL according to the service value set in the Config File 
        private void DetermineSeverEndpoint(string val) {
            // Resets to the default first, so an empty or unrecognized value gives the test
            // address.
            ServiceBaseUrl = defaultServiceUrl;

            if (String.IsNullOrEmpty(val) == false) {
                // Matching ignores case and surrounding spaces. For example, " PROD " becomes
                // "prod" and selects the production address.
                switch (val.ToLower().Trim()) {
                    case DevTextValue:
                        ServiceBaseUrl = DevServiceTestUrl;
                        break;
                    case TestTextValue:
                        ServiceBaseUrl = TestServiceTestUrl;
                        break;
                    case  ProdTextValue:
                        ServiceBaseUrl = ProductionServiceMainUrl;
                        break;
                    // Any other value that is an address is taken as the server itself, such as a local one.
                    default:
                        // A custom value is used only when it is a well-formed absolute URI, so a
                        // bare relative path such as "api" leaves the test address. A trailing
                        // slash is removed later by BaseApiService.
                        if (Uri.IsWellFormedUriString(val.Trim(), UriKind.Absolute)) ServiceBaseUrl = val.Trim();
                        break;
                }
            }
        }

    }
}
