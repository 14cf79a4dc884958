// Stand-in for the camera and its driver API, which can't be had here: a simulated camera
// that streams a changing test pattern. It holds only what src/Program.cs calls.
// Settings (environment variables, read when a camera is counted or opened):
//   CAMERA_COUNT         cameras connected (default 1; 0 means none)
//   CAMERA_PIXEL_FORMAT  Mono8 (default) or Mono16
//   CAMERA_BIG_ENDIAN    1: 16-bit samples go out high byte first (default little-endian)

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lumenera.USB
{
    public enum LucamError
    {
        NoSuchIndex = 1,
        InvalidHandle = 2,
    }

    public class LucamException : Exception
    {
        public readonly LucamError lucamError;

        public LucamException(LucamError error, string message) : base(message)
        {
            lucamError = error;
        }
    }

    public static class dll
    {
        public enum LucamPixelFormat { Mono8, Mono16 }

        public enum LucamStreamMode { Stop, Start }

        public struct LucamFrameFormat
        {
            public LucamPixelFormat PixelFormat;
        }

        public delegate void LucamStreamingCallback(IntPtr context, IntPtr data, int n);

        public static int LucamAddStreamingCallback(IntPtr hCam, LucamStreamingCallback callback, IntPtr context)
        {
            Camera camera = api.Find(hCam);
            lock (camera.Callbacks)
            {
                camera.Callbacks.Add(camera.NextCallbackId, (callback, context));
                return camera.NextCallbackId++;
            }
        }
    }

    class Camera
    {
        public dll.LucamFrameFormat Format;
        public float FrameRate = 30;
        public bool BigEndian;
        public readonly Dictionary<int, (dll.LucamStreamingCallback Callback, IntPtr Context)> Callbacks = new();
        public int NextCallbackId;
        public Thread Streamer;
        public volatile bool Streaming;
    }

    public static class api
    {
        const int Width = 320, Height = 240;
        static readonly Dictionary<IntPtr, Camera> cameras = new();
        static int lastHandle;

        public static int NumCameras()
        {
            return int.Parse(Environment.GetEnvironmentVariable("CAMERA_COUNT") ?? "1");
        }

        public static IntPtr CameraOpen(int index)
        {
            if (index < 1 || index > NumCameras())
                throw new LucamException(LucamError.NoSuchIndex, "No camera at index " + index + ".");
            Camera camera = new Camera();
            camera.Format.PixelFormat = Enum.Parse<dll.LucamPixelFormat>(
                Environment.GetEnvironmentVariable("CAMERA_PIXEL_FORMAT") ?? "Mono8");
            camera.BigEndian = Environment.GetEnvironmentVariable("CAMERA_BIG_ENDIAN") == "1";
            lock (cameras)
            {
                // Handles are never reused, so a closed camera's handle stays invalid.
                IntPtr hCam = new IntPtr(++lastHandle);
                cameras.Add(hCam, camera);
                return hCam;
            }
        }

        // Stops the camera's streaming, if it runs, and makes its handle invalid.
        public static void CameraClose(IntPtr hCam)
        {
            StreamVideoControl(hCam, dll.LucamStreamMode.Stop, 0);
            lock (cameras)
                cameras.Remove(hCam);
        }

        internal static Camera Find(IntPtr hCam)
        {
            lock (cameras)
            {
                if (cameras.TryGetValue(hCam, out Camera camera))
                    return camera;
            }
            throw new LucamException(LucamError.InvalidHandle, "Invalid camera handle.");
        }

        public static dll.LucamFrameFormat GetFormat(IntPtr hCam)
        {
            return Find(hCam).Format;
        }

        public static void SetFormat(IntPtr hCam, dll.LucamFrameFormat format, double frameRate)
        {
            Camera camera = Find(hCam);
            camera.Format = format;
            camera.FrameRate = (float)frameRate;
        }

        public static float GetFrameRate(IntPtr hCam)
        {
            return Find(hCam).FrameRate;
        }

        public static bool IsFormatLittleEndian(IntPtr hCam)
        {
            return !Find(hCam).BigEndian;
        }

        public static void StreamVideoControl(IntPtr hCam, dll.LucamStreamMode mode, int hWnd)
        {
            Camera camera = Find(hCam);
            if (mode == dll.LucamStreamMode.Start && camera.Streamer == null)
            {
                camera.Streaming = true;
                camera.Streamer = new Thread(() => Stream(camera)) { IsBackground = true };
                camera.Streamer.Start();
            }
            else if (mode == dll.LucamStreamMode.Stop && camera.Streamer != null)
            {
                camera.Streaming = false;
                camera.Streamer.Join();
                camera.Streamer = null;
            }
        }

        public static void RemoveStreamingCallback(IntPtr hCam, int id)
        {
            Camera camera = Find(hCam);
            lock (camera.Callbacks)
                camera.Callbacks.Remove(id);
        }

        // Fills one frame a period with a diagonal ramp that moves by one step each frame, in the
        // camera's pixel format and byte order, and hands it to every registered callback.
        static void Stream(Camera camera)
        {
            bool mono16 = camera.Format.PixelFormat == dll.LucamPixelFormat.Mono16;
            int size = Width * Height * (mono16 ? 2 : 1);
            byte[] frame = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                for (int count = 0; camera.Streaming; count++)
                {
                    for (int i = 0; i < Width * Height; i++)
                    {
                        int sample = i % Width + i / Width + count;
                        if (!mono16)
                            frame[i] = (byte)sample;
                        else
                        {
                            ushort value = (ushort)(sample * 64);
                            frame[2 * i] = (byte)(camera.BigEndian ? value >> 8 : value);
                            frame[2 * i + 1] = (byte)(camera.BigEndian ? value : value >> 8);
                        }
                    }
                    Marshal.Copy(frame, 0, buffer, size);
                    lock (camera.Callbacks)
                    {
                        foreach (var (callback, context) in camera.Callbacks.Values)
                            callback(context, buffer, size);
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(1 / camera.FrameRate));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
