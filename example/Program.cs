/*
 * Runs one pass over the slot API with two adapters attached: it turns tracing on, prints the
 * version, tries slots 0 to 2, closes them all and turns tracing off.
 */
namespace GenericFPA.Example {
using System;

public static class Program
{
    public static void Main()
    {
        // Two adapters plugged in, at slots 0 and 1.
        FpaAdapters.Attached = 2;

        GenericFPAFuncs.F_Trace_ON();
        Console.WriteLine("version: " + GenericFPAFuncs.F_GenericDLLVer());

        for (byte slot = 0; slot < 3; slot++)
        {
            ThreadInfo.Local_OpenOneInstance(slot);
            // F_LastStatus counts slots from 1, so slot 0's status is read at 1. Slot 2 lies past
            // Attached, so its open should fail.
            Console.WriteLine("open slot " + slot + ": " + GenericFPAFuncs.F_LastStatus((byte)(slot + 1)));
        }

        Console.WriteLine("close all: " + GenericFPAFuncs.F_CloseInstances());
        GenericFPAFuncs.F_Trace_OFF();
    }
}
}
