// ***********************************************************
//
// File Name : Program.cs
//
// Synopsis :
//  
// This application opens the system's first USB camera and uses
//   it to capture and display streaming video, using a callback mechanism.
//   The callback is a standard C# method that must follow certain conventions.
//   In this example application, a simple struct is used as the data that
//   gets passed to the callback function.  However, this way of implementing
//   a callback is easily extendible to any number of objects of various types
//   by using an object or a collection class.
//  
// When a frame of streaming video has been acquired,
//   the frame acquisition software of the Lumenera Camera Imaging API
//   will call all registered callback functions and pass relevant data to them.
//   This includes a user-defined data context which was provided when registering
//   the callback.
//   Here, we use a struct as the data context and keep track of its size
//   in byte, through the use of a call to Marshal.SizeOf().
//   The data context is converted between primitive heap memory
//   and usable C# structures by the use of calls to
//   Marshal.PtrToStructure() and Marshal.StructureToPtr().
//   In this sample application, our callback function increments the
//   object's callbackCounter field when it is called.  This mechanism
//   can be used by other parts of the application to signal that a new
//   frame has arrived, which can then be processed or displayed.
//  
// ***********************************************************

using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using Lumenera.USB;

namespace CallbackStreaming
{
    class Program
    {
        // Data context for the callback. 
        struct myData
        {
            public IntPtr hCam;
            public UInt64 callbackCounter;
        }

        /// <summary>
        /// Called once per streamed frame, and not on the Main thread. context is the contextBlock
        /// registered in Main, data points to the frame, and n is its size in bytes.
        /// </summary>
        static void myCallback(IntPtr context, IntPtr data, int n)
        {
            myData contextData = new myData();
            dll.LucamFrameFormat frameFormat;

            // Get the pointer to the context structure
            contextData = (myData) Marshal.PtrToStructure(context, typeof(myData));

            // The counter is a UInt64 and wraps silently on overflow. It is also read and written
            // without a lock, while Main reads the same block.
            contextData.callbackCounter += 1;

            // Get the current frame format
            frameFormat = api.GetFormat(contextData.hCam);

            // The processing of each frame is done here, using the size in byte as a parameter.
            // You may copy the data from the managed buffer memory...
            if (frameFormat.PixelFormat == dll.LucamPixelFormat.Mono8)
            {
                byte[] dataArray = new byte[n];
                Marshal.Copy(data, dataArray, 0, n);
                // ... do the processing here ...
                // Then copy back the data into the managed buffer memory
                Marshal.Copy(dataArray, 0, data, n);
            }
            else if (frameFormat.PixelFormat == dll.LucamPixelFormat.Mono16)
            {
                // Allocate a new buffer to hold the raw data in format "short"
                short[] dataArrayMono16 = new short[n / 2];

                // Copies n / 2 samples. If n is odd, the last byte is neither read nor written
                // back.
                Marshal.Copy(data, dataArrayMono16, 0, dataArrayMono16.Length);
 
                // Move the data to a buffer in format "UInt16" since it must be handled as an unsigned int
                ushort[] dataArrayMono16Converted = new ushort[dataArrayMono16.Length];
                for (int i = 0; i < dataArrayMono16.Length; i++)
                {
                    // The cast from short to UInt16 reinterprets the bits, so -1 becomes 65535.
                    // The callback keeps the project's default of unchecked arithmetic.
                    dataArrayMono16Converted[i] = (UInt16)dataArrayMono16[i];
                }

                // Flip the bytes since we receive it either big- or little-endian, according
                // to the host CPU and OS.  IsFormatLittleEndian() returns what the
                // camera actually sends.
                UInt16 temp; // Use a temporary variable for late write back
                if (api.IsFormatLittleEndian(contextData.hCam) == false)
                {
                    // Flip the bytes if the mem is not allocated using little-endian convention
                    for (int j = 0; j < dataArrayMono16Converted.Length; j++)
                    {
                        // Swaps the two bytes of one 16-bit sample; for example 0x1234 becomes
                        // 0x3412. The high byte is saved in temp before the value is overwritten.
                        temp = Convert.ToUInt16((dataArrayMono16Converted[j] >> 8) & 0xFF);
                        dataArrayMono16Converted[j] = Convert.ToUInt16(((dataArrayMono16Converted[j] & 0xFF) << 8) & 0xFF00);
                        dataArrayMono16Converted[j] = Convert.ToUInt16(dataArrayMono16Converted[j]
                            | temp);
                    }
                }
                // This test is the same as the one above, so on a camera that is not little-endian
                // each sample is swapped twice and ends up in its original byte order.
                if (api.IsFormatLittleEndian(contextData.hCam) == false)
                {
                    // Flip the bytes if needed
                    for (int j = 0; j < dataArrayMono16Converted.Length; j++)
                    {
                        temp = Convert.ToUInt16((dataArrayMono16Converted[j] >> 8) & 0xFF);
                        dataArrayMono16Converted[j] = Convert.ToUInt16(((dataArrayMono16Converted[j] & 0xFF) << 8) & 0xFF00);
                        dataArrayMono16Converted[j] = Convert.ToUInt16(dataArrayMono16Converted[j]
                            | temp);
                    }
                }

                // Convert back to "short" so we can pass it to Marshal.Copy()
                for (int j = 0; j < dataArrayMono16.Length; j++)
                {
                    // unchecked keeps the bit pattern as it is, so 0xFFFF becomes -1 and does not
                    // throw.
                    dataArrayMono16[j] = unchecked((short)dataArrayMono16Converted[j]);
                }

                Marshal.Copy(dataArrayMono16, 0, data, n / 2);
            }
            else
            {
                // Do not know how to handle RGB, so do nothing
            }

            // Writes the incremented counter back to the shared unmanaged block. Without this step
            // the count read by Main would stay at zero.
            Marshal.StructureToPtr(contextData, context, true);
        }

        static int Main(string[] args)
        {
            myData contextData = new myData();
            myData RetrievedContextData = new myData();
            int callBackAdded = -1;

            // Create a wrapper object for the callback.
            dll.LucamStreamingCallback theStreamingCallback = new dll.LucamStreamingCallback(myCallback);

            // Initialize the camera handle to NULL, so we can test its value later
            contextData.hCam = IntPtr.Zero;
            callBackAdded = -1;
            contextData.callbackCounter = 0;

            // Allocate the holding memory for the data context
            IntPtr contextBlock = Marshal.AllocHGlobal(Marshal.SizeOf(contextData));

            if (0 >= api.NumCameras())
            {
                Marshal.FreeHGlobal(contextBlock);
                Console.WriteLine("\n\nNo USB camera found.  Please connect a camera prior to use this sample application.");
                return (-10);
            }

            try
            {
                // Open the first camera found ...
                contextData.hCam = api.CameraOpen(1);

                // Put the data context into the holding memory pointer
                Marshal.StructureToPtr(contextData, contextBlock, true);

                // Register the callback and pass it our data context
                callBackAdded = dll.LucamAddStreamingCallback(contextData.hCam, theStreamingCallback, contextBlock);

                // Start streaming with the current format settings and frame rate
                dll.LucamFrameFormat frameFormat = api.GetFormat(contextData.hCam);
                // Reapplies the current format and frame rate unchanged before streaming starts.
                api.SetFormat(contextData.hCam, frameFormat, api.GetFrameRate(contextData.hCam));
                api.StreamVideoControl(contextData.hCam, dll.LucamStreamMode.Start, 0);
            }
            catch (LucamException luerr)
            {
                // Clean up and exit
                if (callBackAdded != -1)
                    api.RemoveStreamingCallback(contextData.hCam, callBackAdded);
                if (contextData.hCam != IntPtr.Zero)
                    api.CameraClose(contextData.hCam);
                Marshal.FreeHGlobal(contextBlock);
                Console.WriteLine("\n\nError #{0}: {1}", (int)luerr.lucamError, luerr.Message);
                return ((int)luerr.lucamError);
            }

            Console.WriteLine("Press ESC key to quit");
            // ReadKey runs only when a key is waiting, so the loop never blocks. Keys other than
            // Escape are read and ignored.
            while (Console.KeyAvailable == false ||
                Console.ReadKey(true).Key != ConsoleKey.Escape)
            {
                // Rereads the block on each pass so the count updated by the callback thread is
                // shown.
                RetrievedContextData = (myData)Marshal.PtrToStructure(contextBlock, typeof(myData));
                Console.WriteLine("Press ESC key to quit.  Currently {0} frames received.", RetrievedContextData.callbackCounter);
                Thread.Sleep(200);
            }

            // Cleanup & exit ...
            try
            {
                // Stops streaming before removing the callback and freeing contextBlock, so no frame
                // can still arrive and write to memory that has been freed.
                api.StreamVideoControl(contextData.hCam, dll.LucamStreamMode.Stop, 0);

                api.RemoveStreamingCallback(contextData.hCam, callBackAdded);
                callBackAdded = -1;
                api.CameraClose(contextData.hCam);

                // Retrieve the context data
                contextData = (myData)Marshal.PtrToStructure(contextBlock, typeof(myData));

                Marshal.FreeHGlobal(contextBlock);

            }
            catch (LucamException luerr)
            {
                Console.WriteLine("\n\nError #{0}: {1}", (int)luerr.lucamError, luerr.Message);
                return ((int)luerr.lucamError);
            }

            return (0);
        }
    }
}
