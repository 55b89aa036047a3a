using UnityEngine;
using UnityEngine.UI;

/// <inheritdoc />
/// <summary>
/// This class will be used to control the toggle of switching between Ball Flite and Local Server. 
/// When Ball Flite is selected, the server fields should not be enabled and when Local Server is enabled, they should be enabled.
/// We need to be able to see what is selected within the system and it isnt really visible on device
/// </summary>
public class ToggleController : MonoBehaviour
{
    [SerializeField]
    private Toggle TopToggle;
    [SerializeField]
    private Toggle BottomToggle;

    /// <summary>
    /// The selected toggle becomes non-interactable, so it can't be clicked directly. Only the
    /// other one can be clicked. Checked states are not changed here.
    /// </summary>
    public void UpdateToggle(bool isTopToggle)
    {
        if (isTopToggle)
        {
            //Bottom Toggle is now null/unchecked
            TopToggle.interactable = false;
            BottomToggle.interactable = true;
        }
        else
        {
            //Top Toggle is now enabled/checked
            BottomToggle.interactable = false;
            TopToggle.interactable = true;
        }
    }
}
