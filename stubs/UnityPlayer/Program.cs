// Stand-in host for the game (not Unity's player): loads the game's assembly on the stand-in
// engine, runs its player loop for a number of frames, and feeds it the key presses and mouse
// clicks given on the command line at given frames. The engine prints its log to standard output.
//
//   UnityPlayer [--frames N] [--key FRAME:KEY[:HELD]]... [--click FRAME:X,Y[:BUTTON]]...
//   KEY is a KeyCode name (Return, Escape, DownArrow, W, Space...); HELD is how many frames it is
//   held (default 1). X,Y is a screen point, origin bottom left as in Input.mousePosition.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 600;
            var at = new SortedDictionary<int, List<Action>>();
            void On(int frame, Action a)
            {
                if (!at.TryGetValue(frame, out var list)) at[frame] = list = new List<Action>();
                list.Add(a);
            }
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] p = args[i + 1].Split(':');
                int frame = int.Parse(p[0], CultureInfo.InvariantCulture);
                switch (args[i])
                {
                    case "--frames":
                        frames = frame;
                        break;
                    case "--key":
                        var key = Enum.Parse<KeyCode>(p[1], true);
                        int held = p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 1;
                        On(frame, () => Keys.Down(key));
                        On(frame + held, () => Keys.Up(key));
                        break;
                    case "--click":
                        string[] xy = p[1].Split(',');
                        var point = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture),
                            float.Parse(xy[1], CultureInfo.InvariantCulture));
                        int button = p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 0;
                        On(frame, () => { Keys.MouseMove(point); Keys.MouseButton(button, true); });
                        On(frame + 1, () => Keys.MouseButton(button, false));
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            Player.Load(Assembly.Load("SwingUnityPort"));
            for (int f = 0; f < frames && !Player.QuitRequested; f++)
            {
                if (at.TryGetValue(f, out var due)) foreach (var a in due) a();
                Player.Frame();
            }
            int ran = Time.frameCount;
            bool quit = Player.QuitRequested;
            // The run's end closes the game as closing its window would: one more frame takes the quit.
            if (!quit)
            {
                Application.Quit();
                Player.Frame();
            }
            Console.WriteLine("[UnityPlayer] ran " + ran + " frames" + (quit ? ", quit" : ""));
            return 0;
        }
    }
}
