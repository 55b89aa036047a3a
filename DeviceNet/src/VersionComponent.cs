/*
 * Puts "v" plus the app version into the attached TextMeshPro text, then initializes LogProcessor
 * and logs that version string.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class VersionComponent : MonoBehaviour
{
    private TextMeshProUGUI versionText;
    
    void Awake()
    {
        versionText = GetComponent<TextMeshProUGUI>();
        versionText.text = "v" + Application.version;
        LogProcessor.Initialize();
        LogProcessor.Log("VersionComponent", "GCHAWKSETUP INITIALIZING... Version = " + versionText.text, true);
    }

}
