// Stand-in for the Unity Editor API (UnityEngine.UIElements, UI Toolkit): a plain element tree with
// text, values, enabled state, style and callbacks. There is no layout engine: layout is zero and
// GeometryChanged never fires. The editor host prints the tree and clicks and sets its controls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum HelpBoxMessageType { None, Info, Warning, Error }

    public struct Length
    {
        public float value; public bool percent;
        public static Length Percent(float value) { return new Length { value = value, percent = true }; }
    }

    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(float value) { this.value = new Length { value = value }; keyword = StyleKeyword.Undefined; }
        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleLength(float value) { return new StyleLength(value); }
        public static implicit operator StyleLength(Length value) { return new StyleLength(value); }
        public static implicit operator StyleLength(StyleKeyword keyword) { return new StyleLength(keyword); }
    }

    /// <summary>Style values are kept and never laid out; only display is read (hidden elements).</summary>
    public sealed class Style
    {
        public StyleLength paddingLeft, paddingRight, paddingTop, paddingBottom, marginLeft, marginRight, marginTop, marginBottom;
        public StyleLength width, height, minWidth, minHeight, maxWidth, maxHeight, flexBasis, left, right, top, bottom, fontSize;
        public float flexGrow, flexShrink, borderBottomWidth, borderTopWidth;
        public FlexDirection flexDirection; public Wrap flexWrap; public Justify justifyContent; public Align alignItems;
        public Position position; public DisplayStyle display; public WhiteSpace whiteSpace; public Overflow overflow;
        public FontStyle unityFontStyleAndWeight; public Color backgroundColor, borderTopColor;
    }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase
    {
        public object target { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() { isPropagationStopped = true; }
        /// <summary>
        /// PreventDefault does nothing in this stub, unlike Unity, where it stops the event's
        /// default action. Here isPropagationStopped is the only flag a callback can set.
        /// </summary>
        public void PreventDefault() { }
    }
    public class GeometryChangedEvent : EventBase { public Rect newRect; }
    public class PointerDownEvent : EventBase { }
    public class ClickEvent : EventBase { }
    public class WheelEvent : EventBase { }
    public class KeyDownEvent : EventBase { public KeyCode keyCode; }
    public class MouseUpEvent : EventBase { }
    public class ChangeEvent<T> : EventBase { public T previousValue; public T newValue; }

    public interface IVisualElementScheduledItem { }
    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action action); }

    public sealed class FocusController { public Focusable focusedElement { get; internal set; } }
    public interface IPanel { FocusController focusController { get; } }
    public sealed class Panel : IPanel { public FocusController focusController { get; } = new FocusController(); }

    public class Focusable
    {
        public void Focus() { if (this is VisualElement element && element.panel is Panel panel) panel.focusController.focusedElement = this; }
        public void Blur() { if (this is VisualElement element && element.panel is Panel panel && panel.focusController.focusedElement == this) panel.focusController.focusedElement = null; }
    }

    public class VisualElement : Focusable
    {
        private sealed class Scheduler : IVisualElementScheduler, IVisualElementScheduledItem
        {
            /// <summary>
            /// Actions go into one static queue shared by every element and run only when
            /// RunScheduled is called, whether or not the element is in a panel. The returned item
            /// is the scheduler itself, without the Every, StartingIn or Until methods of Unity's
            /// scheduled item.
            /// </summary>
            public IVisualElementScheduledItem Execute(Action action) { lock (Pending) Pending.Add(action); return this; }
        }
        private static readonly List<Action> Pending = new List<Action>();
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<(Type type, Delegate callback)> callbacks = new List<(Type, Delegate)>();
        internal Panel ownPanel;

        public string name { get; set; }
        public string tooltip { get; set; }
        public Style style { get; } = new Style();
        public VisualElement parent { get; private set; }
        public bool enabledSelf { get; private set; } = true;
        public Rect layout => default;
        public IPanel panel => ownPanel ?? parent?.panel;
        public IVisualElementScheduler schedule { get; } = new Scheduler();
        public int childCount => children.Count;

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this; children.Add(child);
        }
        public void Clear() { foreach (var child in children) child.parent = null; children.Clear(); }
        public IEnumerable<VisualElement> Children() { return children.ToArray(); }
        public void BringToFront() { if (parent == null) return; parent.children.Remove(this); parent.children.Add(this); }
        public void SetEnabled(bool value) { enabledSelf = value; }
        /// <summary>
        /// The trickle-down argument is ignored in this stub. In Unity, TrickleDown.TrickleDown
        /// makes the callback run on the way down to the target; here every callback runs only in
        /// SendEvent's upward walk.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase
        { callbacks.Add((typeof(T), callback)); }

        public T Q<T>(string name = null) where T : VisualElement
        { return Descendants().OfType<T>().FirstOrDefault(element => name == null || element.name == name); }
        public IEnumerable<VisualElement> Descendants()
        {
            foreach (var child in children) { yield return child; foreach (var inner in child.Descendants()) yield return inner; }
        }

        /// <summary>Sends an event to this element and then its ancestors until one stops it.</summary>
        public void SendEvent<T>(T evt) where T : EventBase
        {
            evt.target = this;
            // Dispatch here is synchronous and only walks up from the target, unlike Unity, which
            // first runs a trickle-down phase from the root. StopPropagation still lets the rest
            // of the current element's callbacks run before the walk ends.
            for (var element = this; element != null && !evt.isPropagationStopped; element = element.parent)
                foreach (var (type, callback) in element.callbacks.ToArray())
                    if (type == typeof(T)) ((EventCallback<T>)callback)(evt);
        }
        internal bool Handles<T>() { return callbacks.Any(entry => entry.type == typeof(T)); }

        internal static bool HasScheduled { get { lock (Pending) return Pending.Count > 0; } }
        internal static void RunScheduled()
        {
            Action[] due;
            lock (Pending) { due = Pending.ToArray(); Pending.Clear(); }
            foreach (var action in due) action();
        }
    }

    public class TextElement : VisualElement { public virtual string text { get; set; } }
    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }
    public class Button : TextElement
    {
        public Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked = clickEvent; }
    }
    public class HelpBox : VisualElement
    {
        public string text { get; set; }
        public HelpBoxMessageType messageType { get; set; }
        public HelpBox(string text, HelpBoxMessageType messageType) { this.text = text; this.messageType = messageType; }
    }
    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }
    public class ScrollView : VisualElement
    {
        public Vector2 scrollOffset { get; set; }
        /// <summary>
        /// ScrollTo does nothing in this stub, unlike Unity, which scrolls so the child is in view.
        /// scrollOffset changes only when it is set directly.
        /// </summary>
        public void ScrollTo(VisualElement child) { }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T current;
        public string label { get; set; }
        public T value
        {
            get => current;
            set
            {
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                var previous = current; current = value;
                SendEvent(new ChangeEvent<T> { previousValue = previous, newValue = value });
            }
        }
        public void SetValueWithoutNotify(T newValue) { current = newValue; }
    }

    public class TextField : BaseField<string>
    {
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public TextField() { SetValueWithoutNotify(""); }
        public TextField(string label) : this() { this.label = label; }
    }

    public class PopupField<T> : BaseField<T>
    {
        public List<T> choices { get; set; }
        public PopupField(List<T> choices, int defaultIndex)
        {
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }
    }

    public class DropdownField : PopupField<string>
    {
        public DropdownField(List<string> choices, int defaultIndex) : base(choices, defaultIndex) { }
    }

    public class Foldout : BaseField<bool>
    {
        public string text { get; set; }
        public Foldout() { SetValueWithoutNotify(true); }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }
}
