/*
 * Runs the built program in a pseudo-terminal with the camera count set through CAMERA_COUNT,
 * gathers its output and pulls out the "Currently N frames received" counts to check that
 * streaming runs until Escape and that a missing camera gives the expected exit code. The callback
 * test instead calls the program's non-public callback through reflection, with its context struct
 * marshalled into unmanaged memory. The pixel format and byte order for that test are set in this
 * process's environment before the camera is opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lumenera.USB;
using Xunit;

public class ProgramTests
{
    // Starts the built program in a pseudo-terminal, as a user would, since it polls
    // Console.KeyAvailable. Output is gathered as it comes.
    static Process Start(string cameraCount, StringBuilder output)
    {
        string program = Path.Combine(AppContext.BaseDirectory, "Program.dll");
        // script -q runs quietly, -e passes the child's exit code back and -c gives the command;
        // /dev/null as the typescript file keeps any log from being written.
        var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet " + program, "/dev/null" })
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["CAMERA_COUNT"] = cameraCount;
        var process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    static int WaitForExit(Process process)
    {
        // Kills the whole process tree after 5 seconds, so a program that never exits fails the
        // test instead of hanging it.
        if (!process.WaitForExit(5000))
        {
            process.Kill(true);
            Assert.Fail("the program did not exit");
        }
        // With no timeout, WaitForExit also waits for the asynchronous output reads to finish, so
        // Counts sees every line.
        process.WaitForExit(); // lets the output gathered so far finish coming in
        return process.ExitCode;
    }

    static ulong[] Counts(StringBuilder output)
    {
        lock (output)
            return Regex.Matches(output.ToString(), @"Currently (\d+) frames received")
                .Select(m => ulong.Parse(m.Groups[1].Value)).ToArray();
    }

    // A count above zero, then a larger one later.
    static bool Rising(ulong[] counts)
    {
        // FirstOrDefault gives 0 when no count is above zero, so the test fails and Last is never
        // called on an empty array; for counts [0, 3, 7], first is 3 and 7 > 3 gives true.
        ulong first = counts.FirstOrDefault(count => count > 0);
        return first > 0 && counts.Last() > first;
    }

    [Fact]
    public void StreamsAndCountsFramesUntilEscape()
    {
        var output = new StringBuilder();
        using var process = Start("1", output);
        var clock = Stopwatch.StartNew();
        // Polls every 100 ms for up to 5 seconds, then sends Escape either way and leaves the
        // verdict to the final assertion.
        while (!Rising(Counts(output)) && clock.ElapsedMilliseconds < 5000)
            Thread.Sleep(100);
        process.StandardInput.Write('\x1b');
        process.StandardInput.Flush();

        Assert.Equal(0, WaitForExit(process));
        Assert.True(Rising(Counts(output)), output.ToString());
    }

    [Fact]
    public void WithNoCameraSaysSoAndExitsWithMinusTen()
    {
        var output = new StringBuilder();
        using var process = Start("0", output);

        // An exit code of -10 is seen on Unix as its low byte, -10 & 0xFF = 246.
        Assert.Equal(246, WaitForExit(process));
        Assert.Contains("No USB camera found", output.ToString());
    }

    [Theory]
    [InlineData("Mono8", "0")]
    [InlineData("Mono16", "0")]
    [InlineData("Mono16", "1")]
    public void CallbackHandsTheFrameBackUnchangedAndCountsIt(string pixelFormat, string bigEndian)
    {
        // These are process-wide and are read by the stub when the camera is opened below, so they
        // must be set first.
        Environment.SetEnvironmentVariable("CAMERA_PIXEL_FORMAT", pixelFormat);
        Environment.SetEnvironmentVariable("CAMERA_BIG_ENDIAN", bigEndian);
        Type program = Type.GetType("CallbackStreaming.Program, Program");
        Type myData = program.GetNestedType("myData", BindingFlags.NonPublic);
        MethodInfo myCallback = program.GetMethod("myCallback", BindingFlags.NonPublic | BindingFlags.Static);

        object contextData = Activator.CreateInstance(myData);
        myData.GetField("hCam").SetValue(contextData, api.CameraOpen(1));
        // The struct is copied into unmanaged memory so the callback gets a pointer as it would
        // from the driver; it is read back afterwards to see the updated counter.
        IntPtr context = Marshal.AllocHGlobal(Marshal.SizeOf(myData));
        Marshal.StructureToPtr(contextData, context, false);
        // Distinct bytes, so every 16-bit sample is distinct too and differs from its swap.
        byte[] frame = Enumerable.Range(0, 64).Select(i => (byte)(i * 4 + 1)).ToArray();
        IntPtr data = Marshal.AllocHGlobal(frame.Length);
        Marshal.Copy(frame, 0, data, frame.Length);
        try
        {
            myCallback.Invoke(null, new object[] { context, data, frame.Length });

            byte[] after = new byte[frame.Length];
            Marshal.Copy(data, after, 0, after.Length);
            Assert.Equal(frame, after);
            object counted = Marshal.PtrToStructure(context, myData);
            Assert.Equal(1UL, myData.GetField("callbackCounter").GetValue(counted));
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(context);
        }
    }
}
