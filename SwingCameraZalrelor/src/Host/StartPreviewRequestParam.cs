/*
 * Holds the camera moniker read from preview request JSON bodies.
 */
namespace SwingCameraZalrelor.Host
{
    class StartPreviewRequestParam
    {
        public string Moniker { get; set; }
    }
}
