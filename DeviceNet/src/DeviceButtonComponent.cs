/*
 * Represents one device entry in a pooled list, showing its model and serial texts and tinting its
 * Image green when connected or gray when not. TriggerAction reports the serial text as the
 * selected device through CalibrationMediator. The pool calls InitializePooledObject to switch it
 * on with a fade-in or off, and either way the tint is reset to gray.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(FadePanelComponent))]
public class DeviceButtonComponent : MonoBehaviour, IPoolable
{
  [Header("Assign this device text")]
  [SerializeField] private TextMeshProUGUI _deviceModel;
  [SerializeField] private TextMeshProUGUI _deviceSerial;

  private FadePanelComponent fadePanel;
  private Image imageComponent;
  private Color32 gray = new Color32(73, 73, 73, 255);
  private Color32 green = new Color32(184, 217, 30, 255);

  private void Awake()
  {
    imageComponent = GetComponent<Image>();
    fadePanel = GetComponent<FadePanelComponent>();
  }

  public void TriggerAction()
  {
    CalibrationMediator.TriggerOnSetSelectedDevice(_deviceSerial.text);
  }

  public TextMeshProUGUI GetDeviceModelText() => _deviceModel;

  public TextMeshProUGUI GetDeviceSerialText() => _deviceSerial;

  public void DisplayDeviceConnected(bool isConnected)
  {
    if (isConnected)
      imageComponent.color = green;
    else 
      imageComponent.color = gray;
  }

  public void InitializePooledObject(bool isObjectActive)
  {
    gameObject.SetActive(isObjectActive);

    // Only an activated entry is faded in; a deactivated one is just switched off.
    if(isObjectActive)
      fadePanel.SetVisibility(true, true, 1);

    DisplayDeviceConnected(false);
  }

  public Transform GetTransform() => transform;
}
