/*
 * Holds process-wide settings that the slot functions read and change: trace and debug flags, and
 * short and long timeouts in seconds. It also holds a native library handle and helpers to sleep,
 * free a library and log.
 */
namespace GenericFPA {
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public static class Module1
{
    public static int g_trace_mode = 0;
    public static int g_debug_mode = 0;
    public static int g_short_timeout = 5;   // seconds
    public static int g_long_timeout = 60;   // seconds

    // Handle of a loaded native library, null when none is loaded.
    public static unsafe void* g_h_modbusdll = null;

    [DllImport("kernel32.dll")]
    public static extern unsafe bool FreeLibrary(void* hModule);

    public static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    public static void func_entry(string text)
    {
        // The path is relative to the working directory. The file is created when absent, and each
        // call adds exactly one line.
        File.AppendAllText("GenericFPA_trace.txt", text + Environment.NewLine);
    }
}
}
