/*
 * Defines the director's nested data types: a Frame for each displayed moment of a loaded Take, a
 * Snap bundle of camera keys, ramp and freeze times, and a Job that tracks one export from render
 * textures through an Encoder to an optional mux task. The Encoder starts an ffmpeg child with
 * stdin and stderr redirected and hands out reusable frame buffers. Pushed buffers go through a
 * four-slot queue to a background thread, which writes them to the child's stdin and returns them
 * to the pool. Callers push frames, call Finish, poll Done, then read ExitCode and Tail for the
 * outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        // One displayed frame: the rig that was reconstructed from the take, and
        // the camera (if the take recorded one).
        private sealed class Frame
        {
            public float t;
            public Vector3 p;
            public Vector3 rp;
            public Quaternion rr;
            public bool hasRig;
            public float[] q;
            public float[] wl;
            public float[] wr;
            public bool hasCam;
            public Vector3 cp;
            public Quaternion cr;
            public float cf;
            public bool hid;
            public float[] gn;
            public SwingTakeForm.Sample form;
            public int we = -1;
            public float tod = -1f;
            public float ts = 1f;
        }

        // One loaded take: its frames, bones, events and form layouts.
        private sealed class Take
        {
            public string file;
            public string label;
            public string look;
            public int weather;
            public bool guns;
            public readonly List<Frame> frames = new List<Frame>();
            /// <summary>
            /// Starts as an empty array rather than null, so a take with no bone list reads as zero
            /// bones.
            /// </summary>
            public string[] bones = new string[0];
            public readonly List<(float, string)> events = new List<(float, string)>();
            public List<SwingTakeForm.Layout> forms = new List<SwingTakeForm.Layout>();
        }

        private sealed class Snap
        {
            public List<CamKey> keys;
            public List<Vector2> ramp;
            public List<float> freezes;
            public string what;
        }

        // One export in flight.
        private sealed class Job
        {
            public bool async;
            public int w, h, fps, subs, frames, frame, sub;
            public float speed, from, shutter, started;
            public float[] times, hold;    // per-frame take time + freeze seconds
            public string path, dir;
            public RenderTexture accum;
            public RenderTexture outRt;
            public Texture2D read;
            public Encoder enc;
            public string wav;             // the voice track to mux, when we made one
            public Task<string> mux;
        }

        // A running ffmpeg fed frames over its stdin. The writer thread owns the
        // child's stdin; the render thread rents its buffers, so rendering does
        // not wait on the encoder.
        private sealed class Encoder
        {
            private readonly Process _p;
            private readonly Thread _th;
            private readonly int _size;
            /// <summary>
            /// Volatile because the writer thread, Push and Kill all set it, and the render thread
            /// reads it through Failed without a lock.
            /// </summary>
            private volatile bool _failed;
            public bool Failed { get { return _failed; } }

            /// <summary>
            /// Probes three fixed install paths in order and returns the first that exists, or null
            /// when ffmpeg is at none of them; PATH is not searched.
            /// </summary>
            public static string Find()
            {
                foreach (string c in new[]{ "/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg", "/usr/bin/ffmpeg" })
                    if (File.Exists(c)) return c;
                return null;
            }

            /// <summary>
            /// frameBytes fixes the size of every buffer that Buffer allocates, so each pushed
            /// frame must be one whole raw frame for the given arguments. The field initializers
            /// for the queue, pool and log run before this body, so neither the stderr handler nor
            /// Pump ever sees them null.
            /// </summary>
            public Encoder(string exe, string args, int frameBytes)
            {
                _size = frameBytes;
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, RedirectStandardInput = true,
                    RedirectStandardError = true, CreateNoWindow = true
                };
                _p = Process.Start(psi);
                // stderr lines are kept for Tail; once the log reaches 8000 characters, later
                // lines are dropped.
                _p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null) lock (_log) if (_log.Length < 8000) _log.AppendLine(e.Data);
                };
                // Reading stderr asynchronously keeps ffmpeg from stalling when its stderr pipe
                // fills.
                _p.BeginErrorReadLine();
                // A background thread, so a stuck writer does not keep the process alive at exit.
                _th = new Thread(Pump) { IsBackground = true, Name = "SWING director encoder" };
                _th.Start();
            }

            /// <summary>
            /// Bounded to four frames, so when ffmpeg falls behind Push waits instead of letting
            /// memory grow.
            /// </summary>
            private readonly BlockingCollection<byte[]> _q = new BlockingCollection<byte[]>(4);
            /// <summary>
            /// Pump returns buffers here after writing them, so steady rendering reuses the same
            /// arrays.
            /// </summary>
            private readonly ConcurrentBag<byte[]> _free = new ConcurrentBag<byte[]>();
            private readonly StringBuilder _log = new StringBuilder();

            /// <summary>
            /// Rents a pooled buffer or allocates a new one of frameBytes. Once the buffer is
            /// passed to Push, the caller must not touch it, because Pump writes it and then puts
            /// it back in the pool.
            /// </summary>
            public byte[] Buffer() { byte[] b; return _free.TryTake(out b) ? b : new byte[_size]; }

            public void Push(byte[] frame)
            {
                // A full frame or two waiting for a dying ffmpeg must not freeze
                // the render, and a dead ffmpeg must fail it rather than hang.
                while (!_failed && !_q.IsAddingCompleted && !_q.TryAdd(frame, 100))
                    if (_p.HasExited) { _failed = true; return; }
            }

            private void Pump()
            {
                Stream @in = _p.StandardInput.BaseStream;
                try
                {
                    // Blocks until a frame arrives, and ends once CompleteAdding has been called
                    // and the queue is drained.
                    foreach (byte[] b in _q.GetConsumingEnumerable())
                    {
                        @in.Write(b, 0, b.Length);
                        _free.Add(b);
                    }
                }
                catch (Exception ex) { _failed = true; lock (_log) _log.AppendLine(ex.Message); }
                // Closing stdin is the end of input that ffmpeg waits for before finishing its
                // output; this runs on both the normal and the failed path.
                try { @in.Flush(); @in.Close(); } catch { }
            }

            /// <summary>
            /// Stops further pushes; frames already queued are still written before Pump closes
            /// stdin.
            /// </summary>
            public void Finish() { try { _q.CompleteAdding(); } catch { } }
            /// <summary>
            /// True only once the writer thread has finished and ffmpeg has exited; poll this
            /// before reading ExitCode.
            /// </summary>
            public bool Done { get { return !_th.IsAlive && _p.HasExited; } }
            /// <summary>
            /// Reads -1 while ffmpeg is still running.
            /// </summary>
            public int ExitCode { get { return _p.HasExited ? _p.ExitCode : -1; } }
            public string Tail() { lock (_log) return _log.ToString().Trim(); }

            /// <summary>
            /// Marks the encoder failed first so any Push loop returns at once, then closes the
            /// queue and ends the child, ignoring failures of either step.
            /// </summary>
            public void Kill()
            {
                _failed = true;
                try { _q.CompleteAdding(); } catch { }
                try { if (!_p.HasExited) _p.Kill(); } catch { }
            }
        }

        private enum Cam { Game, Follow, Orbit, Tripod, Free, Keys }

        // The argument block of SHFileOperationW.
        [StructLayout(LayoutKind.Sequential)]
        private struct SHFILEOPSTRUCTW
        {
            /// <summary>
            /// Sequential layout keeps these fields in declaration order, so the struct matches the
            /// native argument block field by field.
            /// </summary>
            public IntPtr hwnd;
            public uint wFunc;
            public IntPtr pFrom, pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings, lpszProgressTitle;
        }

        /// <summary>
        /// Replay has the same value as Tape, so the two compare equal and a switch cannot list
        /// both as separate cases.
        /// </summary>
        private enum Src { Tape, Take, Replay = Tape }
    }
}
