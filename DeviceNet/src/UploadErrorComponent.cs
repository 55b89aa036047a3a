using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using CydeRel.Services;

/// <summary>
/// The fade panel on this same object shows and hides the popup, and every Display method ends by
/// showing it at once.
/// </summary>
[RequireComponent(typeof(FadePanelComponent))]
public class UploadErrorComponent : MonoBehaviour
{
    
    [Header("Assign this title text")]
    [SerializeField]
    private TextMeshProUGUI messageTitleText = null;

    [Header("Assign this body text")]
    [SerializeField]
    private TextMeshProUGUI messageBodyText = null;

    [Header("Assign this continue button")]
    [SerializeField]
    private Button buttonContinue = null;

    [Header("Assign this guide button")]
    [SerializeField]
    private Button buttonGuide = null;

    /// <summary>
    /// Used for button that is renamed for certain errors
    /// </summary>
    [SerializeField] private TextMeshProUGUI buttonContinueText = null;
    [SerializeField] private TextMeshProUGUI buttonGuideText = null;

    private Locator locator = null;
    private FadePanelComponent fadePanelComponent = null;
    private const string MeanLabel = "mean";
    private const string SkewLabel = "skew";
    private const string CompletedLabel = "Completed";
    private const string ContinueTextLabel = "Continue";
    private const string CheckGuideLabel = "Check Guide";
    private const string DeleteLabel = "Delete";
    private const string GuideWebLink = "https://www.vendor.example/gchawk-guide";

    private string defaultTitleMessage = string.Empty;
    private string defaultBodyMessage = string.Empty;
    private string defaultContinueText = string.Empty;
    private string defaultGuideText = string.Empty;

    /// <summary>
    /// The scene's texts are read here, before any Display call writes over them, so SetFullDefault
    /// can put them back later.
    /// </summary>
    private void Awake()
    {
        //grab components
        locator = FindObjectOfType<Locator>();
        fadePanelComponent = GetComponent<FadePanelComponent>();

        //set internal vars for defaults
        defaultTitleMessage = messageTitleText.text;
        defaultBodyMessage = messageBodyText.text;

        // set default button actions
        SetDefaultButtonActions();

        // Button captions are stored as set in the scene, so SetFullDefault can undo a custom
        // caption such as Delete.
        defaultContinueText = buttonContinueText.text;
        defaultGuideText = buttonGuideText.text;
    }

    /// <summary>
    /// The checks run in a fixed order. A bad mean or skew file wins over a send error, and a send
    /// error wins over an upload error. Only the last branch restores the default button actions
    /// and captions. The other branches keep whatever the previous popup set.
    /// </summary>
    public void DisplayCompleteCalibrationErrorMessage(CalibrationResult calibrationResult, string uploadServerSamplesFailureException, string sendCalibrationFileToDeviceError)
    {
        MessageComponent messageComponent = locator.GetMessageComponent();

        // error with calibration mean or skew value(s)
        if (calibrationResult != null && calibrationResult.Status != CompletedLabel && calibrationResult.File != null &&
           (calibrationResult.File.ToLower().Contains(MeanLabel) || calibrationResult.File.ToLower().Contains(SkewLabel)))
        {
            Debug.LogError("UploadErrorComponent error. device disconnected. MeanLabel: mean.  SkewLabel: skew");
            messageTitleText.text = messageComponent.GetMessageTitle((int)MessageComponent.MessageTypes.ErrorBadWandSampleFile);
            messageBodyText.text = messageComponent.GetMessageBody((int)MessageComponent.MessageTypes.ErrorBadWandSampleFile);
            // Only the continue button is rewired, to delete and move on. The guide button keeps
            // its visibility and action.
            SetButtonToHandleBadCalibrationFile(buttonContinue, buttonContinueText);
        }
        // error sending calibration to device
        else if (!string.IsNullOrEmpty(sendCalibrationFileToDeviceError))
        {
            Debug.LogError("UploadErrorComponent error. sendCalibrationFileToDeviceError: " + sendCalibrationFileToDeviceError);
            int errorIndex = (int)MessageComponent.MessageTypes.ErrorUnableToConsumeCalibrationFile; // Send calibration failed. Please reconnect your device and try again.
            messageTitleText.text = messageComponent.GetMessageTitle(errorIndex);
            messageBodyText.text = messageComponent.GetMessageBody(errorIndex);
        }
        // error uploading samples
        else if (!string.IsNullOrEmpty(uploadServerSamplesFailureException))
        {
            Debug.LogError("UploadErrorComponent error. uploadServerSamplesFailureException: " + uploadServerSamplesFailureException);
            int errorIndex = (int)MessageComponent.MessageTypes.ErrorUnableToUploadToServer; // Calibrate samples failed.
            messageTitleText.text = messageComponent.GetMessageTitle(errorIndex);
            messageBodyText.text = messageComponent.GetMessageBody(errorIndex);
            // Only DisplayCustomError sets the guide button active again. SetFullDefault does not.
            SetNoInternetButtonActions();
        }
        // default error message
        else
        {
            Debug.LogError("UploadErrorComponent error. Unhandled error and shownig default error message.");
            SetFullDefault();
        }

        // show upload error component
        fadePanelComponent.InstantShow();
    }

    /// <summary>
    /// One flag controls both buttons. Captions are written even when showButtons is false.
    /// </summary>
    public void DisplayCustomError(string title, string body, bool showButtons = true, string continueText = ContinueTextLabel, string guideText = CheckGuideLabel)
    {
        // set respective text body and title of the popup
        messageTitleText.text = title;
        messageBodyText.text = body;
        buttonContinueText.text = continueText;
        buttonGuideText.text = guideText;
        // The buttons do what their captions say, even after a bad-calibration popup rewired them.
        SetDefaultButtonActions();

        // show/hide the continue (and guide) buttons
        buttonContinue.gameObject.SetActive(showButtons);
        buttonGuide.gameObject.SetActive(showButtons);

        // show upload error component
        fadePanelComponent.InstantShow();
    }


    public void DisplayCustomErrorWithContinue(string title, string body, string continueText = ContinueTextLabel)
    {
        // set respective text body and title of the popup
        messageTitleText.text = title;
        messageBodyText.text = body;
        buttonContinueText.text = continueText;
        SetDefaultButtonActions();

        // Require the user to acknowledge.
        buttonContinue.gameObject.SetActive(true);
        buttonGuide.gameObject.SetActive(false);

        // show upload error component
        fadePanelComponent.InstantShow();
    }

    /// <summary>
    /// Each call starts its own timer. A second call made before the first delay ends can be hidden
    /// early by the first timer.
    /// </summary>
    public void DisplayCustomErrorAutoHide(string title, string body, float delay = 2f)
    {
        // set respective text body and title of the popup
        messageTitleText.text = title;
        messageBodyText.text = body;

        buttonContinue.gameObject.SetActive(false);

        // show/hide the continue (and guide) buttons
        buttonGuide.gameObject.SetActive(false);

        // show upload error component
        fadePanelComponent.InstantShow();
        StartCoroutine(HideUploadErrorComponent(delay));
    }

    public void HideErrorMessage()
    {
        fadePanelComponent.InstantHide();
    }

    private void OpenWebLink()
    {
        Application.OpenURL(GuideWebLink);
    }

    private void SetFullDefault()
    {
        SetDefaultErrorText();
        SetDefaultButtonActions();
    }

    private void SetDefaultErrorText()
    {
        messageTitleText.text = defaultTitleMessage;
        messageBodyText.text = defaultBodyMessage;
        buttonContinueText.text = defaultContinueText;
        buttonGuideText.text = defaultGuideText;
    }

    /// <summary>
    /// Existing listeners are removed first, so each click runs one action even after the Delete
    /// handlers were added.
    /// </summary>
    private void SetDefaultButtonActions()
    {
        buttonContinue.onClick.RemoveAllListeners();
        buttonGuide.onClick.RemoveAllListeners();

        // default action for buttonContinue
        buttonContinue.onClick.AddListener(() => fadePanelComponent.InstantHide());

        // default action for buttonGuide
        buttonGuide.onClick.AddListener(() => OpenWebLink());
    }

    private void SetNoInternetButtonActions()
    {
        // don't show Guide button
        buttonGuide.gameObject.SetActive(false);
    }

    // subscribes buttonHanler with bad calibration file instructions
    private void SetButtonToHandleBadCalibrationFile(Button button, TextMeshProUGUI textMesh)
    {
        // change text of button
        textMesh.text = DeleteLabel;

        // remove listeners
        button.onClick.RemoveAllListeners();

        // add new listeners
        button.onClick.AddListener(() => fadePanelComponent.InstantHide());
        // Listeners run in the order added: hide, delete the calibration, then set up the next
        // device.
        button.onClick.AddListener(() => locator.GetCalibrationFacade().DeleteCalibration());
        // trigger setup next device
        button.onClick.AddListener(() => locator.GetCalibrationController().HandleSetupNextDevice());
    }

    // Use for quick messages that hsould dissapear quickly (like no Wand Pairing Devices)
    private IEnumerator HideUploadErrorComponent(float delay)
    {
        // WaitForSeconds follows Time.timeScale, so a time scale of zero keeps the popup open.
        yield return new WaitForSeconds(delay);
        // hide upload error component
        fadePanelComponent.InstantHide();
    }
}
