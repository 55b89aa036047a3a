/*
 * Fills a loading slider to full over two or three seconds, with occasional pauses, then removes
 * the loading screen object one second after it finishes.
 */
using UnityEngine;
using UnityEngine.UI;
public class LoadingScreenScript : MonoBehaviour
{
    public Slider slider;
    private float duration;
    void Start()
    {
        // The integer Range overload excludes its upper bound, so duration is either 2 or 3
        // seconds.
        duration = UnityEngine.Random.Range(2, 4);
        StartCoroutine(AnimateLoading());
    }
    System.Collections.IEnumerator AnimateLoading()
    {
        float timer = 0f;
        float startValue = slider.value;
        float endValue = 1f;
        while (timer < duration)
        {
            timer += Time.deltaTime;
            slider.value = Mathf.Lerp(startValue, endValue, timer / duration);
            // About 1.5% of frames stall briefly, and the stall time is added to timer so the bar
            // jumps ahead afterwards.
            if (UnityEngine.Random.value < 0.015f)
            {
                float extraTime = UnityEngine.Random.Range(0.1f, 0.3f);
                timer += extraTime;
                yield return new WaitForSeconds(extraTime);
            }
            yield return null;
        }
        Destroy(this.gameObject, 1f);
    }
}
