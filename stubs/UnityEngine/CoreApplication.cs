// Stand-in for the Unity engine (not Unity): Application (paths, platform, quit, log events) and SystemInfo.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        Android = 11,
        LinuxPlayer = 13,
        WebGLPlayer = 17
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string persistent;

        public static event LogCallback logMessageReceived;

        // A new play reads $SWING_DATA again.
        internal static void StandInNewPlay()
        {
            persistent = null;
        }

        // The folder for saves and settings: $SWING_DATA, else ~/.local/share/SWING-standin.
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    string env = Environment.GetEnvironmentVariable("SWING_DATA");
                    persistent = !string.IsNullOrEmpty(env)
                        ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "SWING-standin");
                    Directory.CreateDirectory(persistent);
                }
                return persistent;
            }
        }

        public static string dataPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Data"); }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(dataPath, "StreamingAssets"); }
        }

        public static string absoluteURL
        {
            get { return ""; }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                // Any OS that is neither Windows nor macOS reports LinuxPlayer, and the editor
                // values are never returned; Unity reports the platform it is actually running on.
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isBatchMode
        {
            get { return false; }
        }

        public static bool isFocused
        {
            get { return true; }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        public static string version
        {
            // A fixed string, whereas Unity returns the version set in the project's player
            // settings.
            get { return "1.0"; }
        }

        public static void Quit()
        {
            // Only sets a flag on StandIn.Player, and nothing here ends the process, unlike
            // Unity's Quit, which closes the player.
            StandIn.Player.QuitRequested = true;
        }

        internal static void StandInLogged(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class SystemInfo
    {
        public static bool supportsInstancing
        {
            get { return true; }
        }

        public static bool supportsComputeShaders
        {
            get { return false; }
        }

        public static bool supports3DRenderTextures
        {
            get { return true; }
        }

        public static bool supportsAsyncGPUReadback
        {
            get { return false; }
        }

        public static bool graphicsUVStartsAtTop
        {
            get { return false; }
        }

        public static bool usesReversedZBuffer
        {
            get { return true; }
        }

        public static int maxTextureSize
        {
            get { return 16384; }
        }

        // No graphics device: the stand-in draws nothing.
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return GraphicsDeviceType.Null; }
        }

        public static bool SupportsTextureFormat(TextureFormat format)
        {
            // Every format is reported as supported, whereas Unity answers for the actual graphics
            // device.
            return true;
        }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
        {
            return true;
        }

        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc)
        {
            return 1;
        }
    }
}
