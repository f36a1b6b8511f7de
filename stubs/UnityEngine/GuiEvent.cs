// Stand-in for the Unity engine (not Unity): the IMGUI Event and EventType.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        // The event being handled by the current OnGUI pass; null outside of one.
        public static Event current { get; set; }

        EventType _type;
        readonly EventType _raw;

        // Position in GUI screen space (origin top left, y down), before GUI.matrix and groups.
        internal Vector2 screenPosition;

        internal Event(EventType type)
        {
            _type = type;
            _raw = type;
        }

        public EventType type
        {
            get => _type;
            set => _type = value;
        }

        public EventType rawType => _raw;

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public int button { get; set; }

        // The pointer in the coordinates of the current GUI space (GUI.matrix and groups applied).
        public Vector2 mousePosition
        {
            get => GUI.StandInToLocal(screenPosition);
            set => screenPosition = GUI.StandInToScreen(value);
        }

        public void Use()
        {
            _type = EventType.Used;
        }

        internal Event Fresh()
        {
            return new Event(_raw)
            {
                keyCode = keyCode,
                character = character,
                button = button,
                screenPosition = screenPosition
            };
        }

        public override string ToString() => "Event:" + _type;
    }
}
