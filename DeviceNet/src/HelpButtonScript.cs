/*
 * Toggles a help panel on or off from a button click.
 */
using UnityEngine;
public class HelpButtonScript : MonoBehaviour
{
    [SerializeField]
    private GameObject toShowHide;
    public void ShowHideHelp()
    {
        toShowHide.SetActive(!toShowHide.activeInHierarchy);
    }
}
