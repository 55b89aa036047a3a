// Stand-in for the Unity engine's UI, TextMesh Pro, video, event-system and web-request parts: controls hold their
// values and invoke their listeners; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Looks up an Image on the same object in this stub; Unity returns the selectable's target
        /// graphic as an Image.
        /// </summary>
        public Image image => GetComponent<Image>();
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        /// <summary>What a click does: an interactable button invokes its listeners.</summary>
        public void Press() { if (interactable && enabled && gameObject.activeInHierarchy) onClick.Invoke(); }
    }

    public class Toggle : Selectable { }

    public class Slider : Selectable
    {
        public float value { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = string.Empty;
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object { }

    public class VideoPlayer : Behaviour
    {
        public VideoClip clip { get; set; }
        public float playbackSpeed { get; set; } = 1;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>A GET made when it is sent; the coroutine then goes on with the result.</summary>
    public class UnityWebRequest : IDisposable
    {
        private readonly string uri;
        private UnityWebRequest(string uri) { this.uri = uri; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public string error { get; private set; }
        /// <summary>
        /// Any failed download counts here, HTTP error statuses included; Unity's isNetworkError
        /// stays false for HTTP errors.
        /// </summary>
        public bool isNetworkError => error != null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Downloads to the end within this call; Unity sends in the background and finishes
            // the operation later.
            try { using (var client = new System.Net.WebClient()) downloadHandler.text = client.DownloadString(uri); }
            catch (Exception e) { error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }
}
