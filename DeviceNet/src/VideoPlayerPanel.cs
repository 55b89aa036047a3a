/*
 * Plays an assigned video clip in a UI panel that toggles between its layout position and an
 * enlarged, centered view. The toggle is triggered by the expand button or a left click on the
 * panel. Start records the RectTransform's original size, position, anchors and pivot. ExpandView
 * flips a flag and starts a coroutine that eases the transform from its current values to either
 * those originals or a centered target scaled by _videoPlayerSize. The coroutine steps once per
 * frame along the animation curve and snaps to the exact target when it finishes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

public class VideoPlayerPanel : MonoBehaviour, IPointerClickHandler
{
    [SerializeField]
    private VideoClip _videoClip;
    [Header("Video Player Buttons")]
    [SerializeField]
    private Button _expandButton;
    [Header("Expand Button Images")]
    [SerializeField]
    private Sprite _expandImage;
    [SerializeField]
    private Sprite _shrinkImage;

    private Vector2 _originalAnchoredPosition;
    private Vector2 _originalSizeDelta;
    private Vector2 _originalAnchorMin;
    private Vector2 _originalAnchorMax;
    private Vector2 _originalPivot;
    private VideoPlayer _videoPlayer;
    /// <summary>
    /// True while an animation coroutine is stepping through its frames.
    /// </summary>
    private bool _isExpanding;
    private RectTransform _rectTransform;
    [SerializeField]
    [Range(1f, 2f)]
    private float _playbackSpeed = 1f;
    /// <summary>
    /// Multiplies the original sizeDelta to give the expanded size.
    /// </summary>
    [SerializeField]
    [Range(1.5f, 5f)]
    private float _videoPlayerSize = 3f;
    [SerializeField]
    private float _animationDuration = .5f;
    [SerializeField]
    private AnimationCurve _animationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    /// <summary>
    /// Records which state the panel is heading to, and so which direction the next toggle takes.
    /// </summary>
    private bool _isExpanded = false;   

    private void Awake()
    {   
        _rectTransform = GetComponent<RectTransform>();
        _videoPlayer = GetComponent<VideoPlayer>();
    }

    // Start is called before the first frame update
    private void Start()
    {
        // Store the original image size, position, and pivot
        _originalAnchoredPosition = _rectTransform.anchoredPosition;
        _originalSizeDelta = _rectTransform.sizeDelta;
        _originalAnchorMin = _rectTransform.anchorMin;
        _originalAnchorMax = _rectTransform.anchorMax;
        _originalPivot = _rectTransform.pivot;

        _videoPlayer.clip = _videoClip;
        _videoPlayer.playbackSpeed = _playbackSpeed;
        _expandButton.onClick.AddListener(ExpandView);
    }

    public void ExpandView()
    {
        if (_isExpanded)
        {
            _expandButton.image.sprite = _expandImage;
            // Shrink back to original size, position, and pivot
            StartCoroutine(AnimateSizeAndPosition(_originalSizeDelta, _originalAnchoredPosition, _originalAnchorMin, _originalAnchorMax, _originalPivot));
            _isExpanded = false;
        }
        else
        {
            _expandButton.image.sprite = _shrinkImage;
            // Expand in size, position, and move to the center
            Vector2 targetSize = _originalSizeDelta * _videoPlayerSize; // Adjust scale factor as needed

            // Zero position with anchors and pivot at 0.5 centers the panel in its parent. With
            // the default factor of 3, a panel whose original sizeDelta is 200x100 grows to
            // 600x300.
            StartCoroutine(AnimateSizeAndPosition(targetSize, new Vector2(0,0), new Vector2(.5f,.5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f)));

            // Moving it last among its siblings draws the enlarged view on top of them.
            _rectTransform.SetAsLastSibling();
            _isExpanded = true;
        }
    }

    /// <summary>
    /// Right and middle clicks are ignored, and a left click toggles the panel the same way as the
    /// expand button.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        // Only listen to the trigger but not the grip button
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        // Trigger the VR Trigger to expand the view
        ExpandView();
    }

    private System.Collections.IEnumerator AnimateSizeAndPosition(Vector2 targetSize, Vector2 targetPosition, Vector2 targetAnchorMin, Vector2 targetAnchorMax, Vector2 targetPivot)
    {
        if (_isExpanding) yield return null;
        
        float elapsedTime = 0f;
        // Starting from the current values rather than the originals lets an animation begin
        // wherever the panel currently is.
        Vector2 startSize = _rectTransform.sizeDelta;
        Vector2 startPosition = _rectTransform.anchoredPosition;
        Vector2 startAnchorMin = _rectTransform.anchorMin;
        Vector2 startAnchorMax = _rectTransform.anchorMax;
        Vector2 startPivot = _rectTransform.pivot;

        while (elapsedTime < _animationDuration)
        {
            // normalizedTime runs from 0 toward 1. With the 0.5 s default at 60 frames per second
            // it goes 0, 0.033, 0.067 and so on, and the curve maps each value to the blend
            // factor.
            float normalizedTime = elapsedTime / _animationDuration;
            float curveValue = _animationCurve.Evaluate(normalizedTime);
            _isExpanding = true;
            _rectTransform.sizeDelta = Vector2.Lerp(startSize, targetSize, curveValue);
            _rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, curveValue);
            _rectTransform.anchorMin = Vector2.Lerp(startAnchorMin, targetAnchorMin, curveValue);
            _rectTransform.anchorMax = Vector2.Lerp(startAnchorMax, targetAnchorMax, curveValue);
            _rectTransform.pivot = Vector2.Lerp(startPivot, targetPivot, curveValue);

            // Time.deltaTime is scaled time, so the animation's pace follows Time.timeScale.
            elapsedTime += Time.deltaTime;

            yield return null;
        }
        _isExpanding = false;
        // Ensure the final value is exactly equal to the target to avoid floating-point errors
        _rectTransform.sizeDelta = targetSize;
        _rectTransform.anchoredPosition = targetPosition;
        _rectTransform.anchorMin = targetAnchorMin;
        _rectTransform.anchorMax = targetAnchorMax;
        _rectTransform.pivot = targetPivot;
    }
}
