// Stand-in for Unity's uGUI and TextMeshPro (not Unity itself): the UI members that the scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Slider
    {
        /// <summary>
        /// Unlike Unity's Slider, any value is stored here without clamping to the slider's range.
        /// </summary>
        public float value { get; set; }
    }

    public class Button
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call)
            {
                listeners.Add(call);
            }

            public void RemoveAllListeners()
            {
                listeners.Clear();
            }

            public void Invoke()
            {
                foreach (Action call in listeners.ToArray())
                    call();
            }
        }

        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; }
    }
}
