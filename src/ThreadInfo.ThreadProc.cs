namespace GenericFPA {
using System.Threading;

public partial class ThreadInfo
{
    // The worker of one slot: runs the FuncCall that a caller hands it
    // under the slot's lock, and ends when the slot is stopped.
    private static unsafe void ThreadProc(object param)
    {
        int fpa_adj = (int)param;
        ThreadInfo the_inst = ThreadInfo.instance;
        object locky = the_inst.locks[fpa_adj];

        // The worker holds the slot's lock except inside Monitor.Wait, so a caller can post a
        // request only while the worker waits.
        Monitor.Enter(locky);

        while (true)
        {
            if (the_inst.requests[fpa_adj] == true)
            {
                // A funcId other than 6 or 14 leaves the result untouched, but the request is
                // still cleared.
                ThreadInfo.FuncCall aFuncData = the_inst.funcData[fpa_adj];

                switch (aFuncData.funcId)
                {
                    case 6:
                        aFuncData.result = (void*)FpaAdapters.OpenInstance(fpa_adj);
                        break;
                    case 14:
                        aFuncData.result = (void*)FpaAdapters.CloseInstance(fpa_adj);
                        break;
                }

                the_inst.requests[fpa_adj] = false;
            }

            // Stop is checked after the request, so a request posted together with a stop still
            // runs first.
            if (the_inst.stops[fpa_adj] == true)
            {
                Monitor.Exit(locky);
                the_inst.exitStatus[fpa_adj] = true;
                return;
            }

            Monitor.Wait(locky);
        }
    }
}
}
