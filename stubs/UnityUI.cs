// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): graphics
// with a colour, images, buttons with a click event, the grid layout and the text component. Nothing
// is drawn; each keeps the values it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<Action> listeners = new();

        public void AddListener(Action call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }

        /// <summary>A copied object gets its own event with the same calls.</summary>
        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy.listeners.AddRange(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new();
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Constraint constraint;
        public int constraintCount = 2;
        public Vector2 cellSize = new(100f, 100f);
        public Vector2 spacing;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, TopLeft }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableWordWrapping = true, enableAutoSizing;
        public TextAlignmentOptions alignment;
        public UnityEngine.Vector4 margin;

        public UnityEngine.RectTransform rectTransform => GetComponent<UnityEngine.RectTransform>();
    }
}
