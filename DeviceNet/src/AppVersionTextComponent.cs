/*
 * Shows the application's version string in the assigned UI Text once, when the component awakes.
 */
using UnityEngine;
using UnityEngine.UI;

public class AppVersionTextComponent : MonoBehaviour
{
    #region ExposedProperties

    [SerializeField]
    private Text _appVersionText;

    #endregion

    #region Unity Methods
    private void Awake()
    {
        _appVersionText.text = Application.version;
    }

    #endregion
}
