/*
 * Keeps the Button on this object non-interactable for delayInSeconds each time the object is
 * enabled, then turns it on.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class DelayedButtonActivation : MonoBehaviour
{
  [SerializeField] private float delayInSeconds;
  private Button button;

  private void OnEnable()
  {
    Init();
    StartCoroutine(DelayInteractable(delayInSeconds));
  }

  private void Start()
  {
    // Start runs after the first OnEnable and disables the button again, but the pending coroutine
    // still enables it when its wait ends.
    Init();
  }

  private void Init() 
  {
    button = GetComponent<Button>();
    button.interactable = false;
  }

  private IEnumerator DelayInteractable(float seconds)
  {
    button.interactable = false;
    yield return new WaitForSeconds(seconds);
    button.interactable = true;
  }
}
