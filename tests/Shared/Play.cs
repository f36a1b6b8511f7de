using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The engine's player loop is one per process: a test project's tests take it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwingUnityPort.Tests
{
    /// The game loaded on the engine as the host loads it, on a data folder and a log of its own.
    /// How many frames the city takes to build depends on the machine, so keys are given counted
    /// from the moment the cover's cards have them (ToCards), not from the start.
    sealed class Play : IDisposable
    {
        public readonly string Data;
        readonly bool _ownData;
        readonly TextWriter _was = Console.Out;
        readonly StringWriter _log = new StringWriter();

        public Play(string data = null)
        {
            _ownData = data == null;
            Data = data ?? Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SWING_DATA", Data);
            Console.SetOut(_log);
            Player.Load(typeof(SwingStart).Assembly);
        }

        public string Log => _log.ToString();

        /// True once the game has asked to quit; the loop then stops, as the host's does.
        public bool Quit => Player.QuitRequested;

        public static string Page => typeof(SwingHomeScreen).GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(UnityEngine.Object.FindFirstObjectByType<SwingHomeScreen>()).ToString();

        public void Frames(int n)
        {
            for (int i = 0; i < n && !Player.QuitRequested; i++) Player.Frame();
        }

        public void Tap(KeyCode k, int held = 1)
        {
            UnityEngine.StandIn.Keys.Down(k);
            Frames(held);
            UnityEngine.StandIn.Keys.Up(k);
            Frames(1);
        }

        /// A key skips the studio ident's logo; once the ident is gone a signed-out cover offers the
        /// account page, and Backspace steps back from it to the cards.
        public Play ToCards()
        {
            Frames(5);
            Tap(KeyCode.LeftShift);
            for (int f = 0; f < 6000 && SwingStudioIdent.Up; f++) Frames(1);
            for (int f = 0; f < 300 && Page != "Account"; f++) Frames(1);
            if (Page == "Account") Tap(KeyCode.Backspace);
            Frames(5);
            Assert.Equal("Cards", Page);
            return this;
        }

        /// Runs the given frames with keys as the host takes them, "FRAME:KEY[:HELD]", frames counted from now.
        public void Keys(int frames, params string[] keys)
        {
            for (int f = 0; f < frames && !Player.QuitRequested; f++)
            {
                foreach (string k in keys)
                {
                    string[] p = k.Split(':');
                    int at = int.Parse(p[0], CultureInfo.InvariantCulture);
                    int held = p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 1;
                    var key = Enum.Parse<KeyCode>(p[1], true);
                    if (f == at) UnityEngine.StandIn.Keys.Down(key);
                    if (f == at + held) UnityEngine.StandIn.Keys.Up(key);
                }
                Player.Frame();
            }
        }

        /// The game closes as the host closes it at the run's end; a data folder it made goes.
        public void Dispose()
        {
            if (!Player.QuitRequested)
            {
                Application.Quit();
                Player.Frame();
            }
            Console.SetOut(_was);
            if (_ownData && Directory.Exists(Data)) Directory.Delete(Data, true);
        }
    }
}
