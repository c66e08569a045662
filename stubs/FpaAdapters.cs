// Stand-in for the FPA adapters' own driver library (a device), which is not rebuilt here.
namespace GenericFPA {
using System.Threading;

public static class FpaAdapters
{
    // How many adapters are plugged in, at slots 0 .. Attached-1.
    public static int Attached = 0;

    // Milliseconds each call takes before it answers.
    public static int ResponseDelay = 0;

    public static int OpenInstance(int slot)
    {
        return Answer(slot);
    }

    public static int CloseInstance(int slot)
    {
        return Answer(slot);
    }

    private static int Answer(int slot)
    {
        Thread.Sleep(ResponseDelay);
        return (slot < Attached) ? 1 : 0;
    }
}
}
