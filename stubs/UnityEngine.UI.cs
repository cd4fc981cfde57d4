// Stand-in for the Unity engine's user interface (UnityEngine RectTransform and Canvas,
// UnityEngine.UI, UnityEngine.Events and TextMesh Pro's TMPro), written from what the plug-in and
// the example call. Nothing is drawn; the rectangles follow the engine's layout rules.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A rectangle placed by anchors in its parent's rectangle: the anchors mark a point or a span of
    /// the parent, anchoredPosition moves the pivot from there, and sizeDelta is what the size adds to
    /// the span.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        private float m_depth;

        private Rect ParentRect => parent is RectTransform holder ? holder.rect : new Rect();

        public Rect rect
        {
            get
            {
                var around = ParentRect;
                var width = around.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                var height = around.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        // The point of the parent that anchoredPosition counts from, in the parent's local space.
        private Vector2 Anchor
        {
            get
            {
                var around = ParentRect;
                return new Vector2(around.x + around.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    around.y + around.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get => new Vector3(Anchor.x + anchoredPosition.x, Anchor.y + anchoredPosition.y, m_depth);
            set
            {
                anchoredPosition = (Vector2)value - Anchor;
                m_depth = value.z;
            }
        }

        /// <summary>The lower left corner relative to the lower left anchor; setting it keeps the upper right corner.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        /// <summary>Calls saved with the screen: a target and the name of a method on it.</summary>
        private List<(Object Target, string Method)> m_persistent = new List<(Object, string)>();
        private protected List<UnityAction> m_listeners = new List<UnityAction>();

        public int GetPersistentEventCount() => m_persistent.Count;
        public string GetPersistentMethodName(int index) => m_persistent[index].Method;

        /// <summary>What the editor does when a call is chosen for the event: it is kept by target and method name.</summary>
        public void AddPersistentListener(UnityAction call) => m_persistent.Add(((Object)call.Target, call.Method.Name));

        private protected void InvokePersistent()
        {
            foreach (var (target, method) in m_persistent)
                if (target) target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
        }

        /// <summary>A copy for a copied object: the persistent calls stay, the runtime listeners do not.</summary>
        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.m_persistent = new List<(Object, string)>(m_persistent);
            copy.m_listeners = new List<UnityAction>();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            InvokePersistent();
            foreach (var listener in m_listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }

    /// <summary>A plain drawn rectangle, such as a backdrop.</summary>
    public class Image : Graphic { }

    public class Selectable : MonoBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public bool isOn;
    }

    public class Slider : Selectable { }

    public abstract class LayoutGroup : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
