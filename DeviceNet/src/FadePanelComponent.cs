using System.Collections;
using UnityEngine;

/// <summary>
/// This class will automatically handle fade in and 
/// fade out panels along with setting alpha, being interactable and blocking raycast.
/// </summary>

[RequireComponent(typeof(CanvasGroup))]
public class FadePanelComponent : MonoBehaviour
{
  [SerializeField] 
  private bool fadeOutOnAwake;

  [SerializeField] 
  private float fadeSpeed = 2f;

  private CanvasGroup canvas;
  private bool fadeOutInProgress;

  /// <summary>
  /// The alpha argument only picks the direction. Any value above 0 fades to 1, and 0 or less fades
  /// to 0.
  /// </summary>
  public void SetVisibility(bool interactable, bool blocksRaycasts, float alpha)
  {
    GetCanvas();

    canvas.blocksRaycasts = blocksRaycasts;
    canvas.interactable = interactable;

    // Stops any running fade so that two fades never fight over alpha.
    StopAllCoroutines();
    if (alpha > 0)
    {
      fadeOutInProgress = false;
      StartCoroutine(FadeIn());
    }
    else
      StartCoroutine(FadeOut());
  }

  /// <summary>
  /// The short form: false hides the panel, true shows it, blocking raycasts if asked.
  /// </summary>
  public void SetVisibility(bool visible, bool blocksRaycasts = false)
  {
    SetVisibility(visible, blocksRaycasts, visible ? 1 : 0);
  }

  public void InstantHide()
  {
    GetCanvas();

    canvas.alpha = 0;
    canvas.blocksRaycasts = false;
    canvas.interactable = false;
  }

  public void InstantShow()
  {
    GetCanvas();

    canvas.alpha = 1;
    canvas.blocksRaycasts = true;
    canvas.interactable = true;
    // Stops any fade so it cannot change the alpha that was just set.
    StopAllCoroutines();
    fadeOutInProgress = false;
  }

  public void FadeButton()
  {
    GetCanvas();

    // Ignores repeat calls while a fade-out is still running. Once alpha reaches 0, or the panel
    // is shown again, the flag is cleared and a new fade-out may start.
    if (fadeOutInProgress)
    {
      if (canvas.alpha == 0)
        fadeOutInProgress = false;
      else
        return;
    }

    fadeOutInProgress = true;

    SetVisibility(false, false, 0);
  }

  /// <summary>
  /// Leaves the panel partly visible but blocks all input.
  /// </summary>
  public void Deactivate(float alpha = 0.5f) 
  {
    GetCanvas();

    canvas.alpha = alpha;

    canvas.blocksRaycasts = false;
    canvas.interactable = false;
  }

  private IEnumerator FadeIn()
  {
    while (canvas.alpha < 1)
    {
      // Advances about fadeSpeed of alpha per second. With the default of 2, a full fade takes
      // about half a second.
      canvas.alpha += Time.deltaTime * fadeSpeed;
      yield return null;
    }

    yield return 0;
  }

  private IEnumerator FadeOut()
  {
    // Panels that fade out on Awake stay visible for one real-time second first.
    if (fadeOutOnAwake)
      yield return new WaitForSecondsRealtime(1);

    while (canvas.alpha > 0)
    {
      canvas.alpha -= Time.deltaTime * fadeSpeed;
      yield return null;
    }

    yield return 0;
  }

  private void GetCanvas()
  {
    if (!canvas) 
      canvas = GetComponent<CanvasGroup>();
  }

  private void Awake()
  {
    GetCanvas();

    if (fadeOutOnAwake)
      SetVisibility(false, false, 0);
  }
}
