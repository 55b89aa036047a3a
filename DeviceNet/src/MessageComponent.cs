/*
 * Shows success, error and warning messages one at a time in a fading panel, each for four
 * seconds. MessageRecieved adds an ID to a queue. QueueMessage takes the next ID, fills the title,
 * body and colors from the matching array entries, and fades the panel in. DisplayMessage then
 * raises OnMessageDisplay, waits, raises OnMessageHide, hides the panel at once and calls
 * QueueMessage again. The chain ends when the queue is empty, which clears isDisplayingMessage so
 * the next MessageRecieved starts a new chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(FadePanelComponent))]
public class MessageComponent : MonoBehaviour
{
  /// <summary>
  /// Each value's number is its index into messageTitle and messageBody, so adding or reordering
  /// values needs the same change in both arrays. SetMessageColor treats every value above 4 as a
  /// non-success message.
  /// </summary>
  public enum MessageTypes
  {
    //SUCCESS
    HittingAreaIsCompleted, //0
    RoomIsCompleted, // 1
    HittingAndRoomAreaIsCompleted, //2
    SuccessCenterLine, //3
    SuccessGroundPlane, //4

    //ERRORS
    ErrorCenterLine, //5
    ErrorGroundPlane, //6
    NotConnectedToADevice, //7
    ErrorCompletingCalibration, //8
    ErrorLineOutOfRange, //9

    ErrorSetCenterLineMoveWandLeft, //10
    ErrorSetCenterLineMoveWandRight, //11
    ErrorSetCenterLineMoveWandUp, //12
    ErrorSetCenterLineMoveWandDown, //13

    ErrorSetGroundPlaneMoveWandLeft, //14
    ErrorSetGroundPlaneMoveWandRight, //15
    ErrorSetGroundPlaneMoveWandUp, //16
    ErrorSetGroundPlaneMoveWandDown, //17
    ErrorBadWandSampleFile, //18
    ErrorUnableToConsumeCalibrationFile, //19

    ErrorUnableToUploadToServer, //20
    CouldNotReconnectDevice, //21
    NotConnectedToADeviceWithReconnect, //22

    CalibrationWandNotPointingToMarker //23
  }

  private readonly float displayTime = 4;
  /// <summary>
  /// Holds only the IDs still waiting; the message on screen has already been dequeued.
  /// </summary>
  private readonly Queue<int> messageQueue = new Queue<int>();
  private bool isDisplayingMessage;
  
  [Header("Message Colors")]
  [SerializeField]
  private Color32 white = new Color32(255, 255, 255, 255);
  [SerializeField]
  private Color32 blue = new Color32(0, 179, 254, 255);

  [Header("Assign this title text")]
  [SerializeField] private TextMeshProUGUI messageTitleText;

  [Header("Assign this body text")]
  [SerializeField] private TextMeshProUGUI messageBodyText;

  private FadePanelComponent fadePanelComponent;

  /// <summary>
  /// Has 24 entries, one per MessageTypes value, in the same order as messageBody.
  /// </summary>
  private readonly string[] messageTitle = new string[]{
      //SUCCESS
      "Success!", //0
      "Success!", //1
      "Success!", //2
      "Success!", //3
      "Success!", //4

      //ERRORS
      "Error setting Center Line!", //5
      "Error setting Ground Plane!", //6
      "Error", //7
      "Error Sending Data to Zenlanix Sports HQ.", //8
      "Error setting Line!",  //9
      "Error setting Center Line!", //10
      "Error setting Center Line!", //11
      "Error setting Center Line!", //12
      "Error setting Center Line!", //13
      "Error setting Ground Plane!", //14
      "Error setting Ground Plane!", //15
      "Error setting Ground Plane!", //16
      "Error setting Ground Plane!", //17
      "Error Bad Wand Sample File",
      "Calibration Failure",
      "CONNECT TO THE INTERNET", //20
      "Failed to Reconnect Device Automatically",
      "Error",

      //WARNING
      "Warning"
    };

  private readonly string[] messageBody = new string[]{

      //SUCCESS
      "Hitting area is mapped.", //0
      "Room area is mapped.", //1
      "Hitting area and room area is mapped.", //2
      "Center line is set.", //3
      "Ground Plane is set.", //4

      //ERRORS
      "Please try again", //5
      "Please try again", //6
      "Please make sure your device is powered on and connected.", //7
      "Please try again", //8
      "Please adjust the wand to match the model, and try again.", //9
      "Please move wand to the left and try setting Center Line again", //10
      "Please move wand to the right and try setting Center Line again", //11
      "Please move wand toward screen and try setting Center Line again", //12
      "Please move wand away from screen and try setting Center Line again", //13
      "Please move wand to the left and try setting Ground Plane again", //14
      "Please move wand to the right and try setting Ground Plane again", //15
      "Please move wand toward screen and try setting Ground Plane again", //16
      "Please move wand away from screen and try setting Ground Plane again", //17
      "Wand Sample File is corrupted, please delete the old file and map the room again.",
      "Your device is unable to accept the calibration file.  Please reboot your device, close the calibration application, and try again.  If calibration fails a second time please contact Zenlanix Sports tech support.",
      "An internet connection is required to complete device calibration. Please contact Tech Support if the issue persists, (+1) 555-010-0199", //20
      "Please restart your device and perform application setup.", 
      "Please make sure your device is ready to connect, attempting to reconnect...",
       
      //WARNING
      "Please point the calibration wand to the marker below the device",
    };

  public Action OnMessageDisplay;
  public Action OnMessageHide;

  private void Awake()
  {
    fadePanelComponent = GetComponent<FadePanelComponent>();
  }

  public void MessageRecieved(int messageID)
  {
    // Drops an ID that is already waiting but not the one on screen, since it has left the queue.
    // An ID outside 0 to 23 is accepted here and throws only when QueueMessage indexes the arrays.
    if (messageQueue.Contains(messageID)) return;

    messageQueue.Enqueue(messageID);

    // A message on screen shows the queued ones after it, one at a time.
    if (!isDisplayingMessage)
      StartCoroutine(QueueMessage());
  }

  private IEnumerator DisplayMessage()
  {
    OnMessageDisplay?.Invoke();

    // WaitForSeconds counts scaled time, so the wait stretches or stalls with Time.timeScale.
    yield return new WaitForSeconds(displayTime);
    OnMessageHide?.Invoke();

    // Hides the panel directly instead of fading it, so the next message's fade-in starts from
    // alpha 0.
    fadePanelComponent.GetComponent<CanvasGroup>().alpha = 0;
    fadePanelComponent.GetComponent<CanvasGroup>().blocksRaycasts = false;
   
    // Continues the chain: shows the next queued message, or clears isDisplayingMessage when none
    // is left.
    StartCoroutine(QueueMessage());

    yield return 0;
  }

  private IEnumerator QueueMessage()
  {
    if (messageQueue.Count == 0)
    {
      isDisplayingMessage = false;
      yield return 0;
      yield break;
    }

    var messageID = messageQueue.Dequeue();
    // This path has no yield, so it runs to the end inside StartCoroutine. The flag is therefore
    // true before MessageRecieved returns, and a second call cannot start a parallel chain.
    isDisplayingMessage = true;

    SetMessageColor(messageID);

    messageTitleText.text = messageTitle[messageID];
    messageBodyText.text = messageBody[messageID];

    // Fades to full alpha with raycasts blocked but the panel not interactable.
    fadePanelComponent.SetVisibility(false, true, 1);

    StartCoroutine(DisplayMessage());

  }

  private void SetMessageColor(int messageID)
  {
    // IDs 0 to 4 are success messages and get the blue field on the title and the white field on
    // the body. Any higher ID swaps the two.
    if (messageID > 4)
    {
      messageTitleText.color = white;
      messageBodyText.color = blue;
    }
    else 
    {
      messageTitleText.color = blue;
      messageBodyText.color = white;
    }
  }

  /// <summary>
  /// These throw IndexOutOfRangeException for an ID outside 0 to 23.
  /// </summary>
  public string GetMessageTitle(int messageID) 
  {
    return messageTitle[messageID];
  }

  public string GetMessageBody(int messageID)
  {
    return messageBody[messageID];
  }
}
