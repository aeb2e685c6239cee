// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events): texts, buttons, input fields and their events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>
    /// UnityEvent copies its listener list before each Invoke. InputField.text raises
    /// onValueChanged only when the new value, with null read as empty, differs from the current
    /// one.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new();
        public void AddListener(UnityAction call) => m_calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
    }

    public class Selectable : Behaviour
    {
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, Alphanumeric }

        public class OnChangeEvent : UnityEvent<string> { }

        private string m_text = "";

        public OnChangeEvent onValueChanged { get; } = new();
        public ContentType contentType { get; set; }
        public Text placeholder { get; set; }
        public bool isFocused { get; set; }

        public string text
        {
            get => m_text;
            set
            {
                if (m_text == (value ?? "")) return;
                m_text = value ?? "";
                onValueChanged.Invoke(m_text);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
    }
}
