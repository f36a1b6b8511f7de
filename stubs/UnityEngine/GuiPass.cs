// Stand-in for the Unity engine (not Unity): the per-frame IMGUI pass run by the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class GuiPass
    {
        // Runs every OnGUI once per IMGUI event of this frame: Layout, then each fed key and mouse
        // event in the order fed, then Repaint. Event.current is the event being handled.
        public static void Run(Action callAllOnGUI)
        {
            if (callAllOnGUI == null) return;
            var events = new List<Event> { new Event(EventType.Layout) };
            foreach (Event e in Keys.FrameEvents) events.Add(e.Fresh());
            events.Add(new Event(EventType.Repaint));
            Vector2 mouse = Keys.GuiMouse;
            try
            {
                foreach (Event e in events)
                {
                    if (e.rawType == EventType.Layout || e.rawType == EventType.Repaint) e.screenPosition = mouse;
                    GUI.StandInBeginEvent();
                    Event.current = e;
                    callAllOnGUI();
                }
            }
            finally
            {
                Event.current = null;
                GUI.StandInBeginEvent();
            }
        }
    }
}
