// Stand-in for the Unity engine: Application, Time, Debug, Screen and RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Platforms; this stand-in runs as LinuxPlayer.</summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    /// <summary>The running application.</summary>
    public static class Application
    {
        /// <summary>The data folder (set by Engine.Init).</summary>
        public static string dataPath { get; internal set; } = Directory.GetCurrentDirectory();

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Asks to quit: OnApplicationQuit reaches the scripts at the end of the frame; the host stops.</summary>
        public static void Quit()
        {
            Debug.Log("Application.Quit()");
            Engine.QuitRequested = true;
        }

        /// <summary>No browser here: the URL is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    /// <summary>Frame time.</summary>
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            deltaTime = dt;
            fixedDeltaTime = dt;
            time += dt;
            frameCount++;
        }
    }

    /// <summary>The log: one line each on the console (Console.Out).</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);

        /// <summary>An exception as Unity logs it: type, message and stack.</summary>
        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            var lines = new System.Collections.Generic.List<string>();
            foreach (string line in (exception.StackTrace ?? "").Split('\n'))
            {
                // The stand-in's reflection call frames are not the game's.
                if (line.Contains("System.Reflection.") || line.Contains("InvokeStub_") || line.Contains("System.RuntimeMethodHandle")) continue;
                lines.Add(line.TrimEnd('\r'));
            }
            Write("Error: ", exception.GetType().Name + ": " + exception.Message + "\n" + string.Join("\n", lines));
        }

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.Out.WriteLine(prefix + text);
            Console.Out.Flush();
        }
    }

    /// <summary>The screen: a fixed 1280x720.</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
    }
}
