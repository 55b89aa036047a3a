/*
 * Hooks the OK button to instantly hide the panel's FadePanelComponent, and removes all of the
 * button's listeners when the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(FadePanelComponent))]
public class PopupHeightWarningComponent : MonoBehaviour
{
    [SerializeField]
    private FadePanelComponent _fadePanelComponent;
    [SerializeField]
    private Button _okButton;

    public void Awake()
    {
        _okButton.onClick.AddListener(HandleOkClick);
    }

    public void OnDestroy()
    {
        _okButton.onClick.RemoveAllListeners();
    }

    private void HandleOkClick()
    {
        _fadePanelComponent.InstantHide();
    }
}
