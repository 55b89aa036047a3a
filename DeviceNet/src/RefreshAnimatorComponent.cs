using UnityEngine;

public class RefreshAnimatorComponent : MonoBehaviour
{
  private bool isAnimating = false;
  [SerializeField] private float rotateSpeed;
  [SerializeField] private RectTransform refreshIconTransform;
  [SerializeField] private Quaternion originalRotation;

  /// <summary>
  /// Skips the call if the icon is already spinning, so only one rotation loop runs. A loop ended
  /// but not yet finished is stopped first.
  /// </summary>
  public void BeginAnimation() 
  {
    if(!isAnimating)
    {
      StopAllCoroutines();
      StartCoroutine(BeginAnimationCoroutine());
    }
  }

  public void EndAnimation() => isAnimating = false;
 
  private System.Collections.IEnumerator BeginAnimationCoroutine()
  {
    isAnimating = true;

    while (isAnimating)
    {
      // Rotates by rotateSpeed degrees per second, clockwise because of the negative Z angle.
      float rotateAmount = Time.deltaTime * rotateSpeed;
      Quaternion rotateQuaternion = Quaternion.Euler(0, 0, -rotateAmount);
   
      refreshIconTransform.rotation *= rotateQuaternion;

      yield return null;
    }

    // When EndAnimation clears the flag, the loop exits on its next frame and the icon snaps back
    // to originalRotation.
    ResetRotation();

    yield break;
  }

  private void ResetRotation() 
  {
    refreshIconTransform.rotation = originalRotation;
  }
}
