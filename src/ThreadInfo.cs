/*
 * Runs one worker thread per slot and passes calls to it through a shared mailbox. Each of the
 * MAX_FPA_INDEX slots has its own lock, request, stop, enabled, init and exit flags, plus a Thread
 * and a FuncCall, all held in arrays of one static ThreadInfo instance. A caller takes the slot
 * lock, fills the slot's FuncCall and sets its request flag, then pulses and releases the lock. It
 * polls until the request flag is cleared or a timeout passes, and reads the result under the
 * lock. Open starts the worker and sends call 6. Close sends call 14 with the stop flag set and
 * waits for the thread to end. A forced reopen aborts the worker and replays both calls on a new
 * thread.
 */
namespace GenericFPA {
using System;
using System.Threading;

public partial class ThreadInfo : IDisposable
{

    /// <summary>
    /// Taken only through GlobalLockAcquire and GlobalLockRelease; the slot calls below use the
    /// per-slot locks instead.
    /// </summary>
    private object globalLock;
    /// <summary>
    /// One lock object per slot. It is replaced by a new object after an abort or a close timeout,
    /// so anyone holding the old reference no longer shares a lock with new callers.
    /// </summary>
    private object[] locks;
    /// <summary>
    /// Set to true to tell a slot's worker to end. Open sets it when the result is a failure, and
    /// close sets it together with call 14.
    /// </summary>
    private bool[] stops;
    /// <summary>
    /// Set by the caller once a FuncCall is ready. Callers poll until it is false again to know the
    /// call has been taken.
    /// </summary>
    private bool[] requests;
    /// <summary>
    /// Set only after a successful open; a slot can stay initialised while it is disabled.
    /// </summary>
    private bool[] enabled;
    /// <summary>
    /// True once an open has returned 1. Close does nothing for a slot where this is false.
    /// </summary>
    private bool[] init;
    private Thread[] threads;
    private bool[] exitStatus;   // resolves thread-kill timing issues
    /// <summary>
    /// The shared current slot selection, -1 until SetFPAIndex is called.
    /// </summary>
    private int fpa_index;

    /// <summary>
    /// One mailbox per slot, reused for every call. Callers keep the reference and read result from
    /// it after the wait.
    /// </summary>
    private FuncCall[] funcData;

    /// <summary>
    /// Set to 1 by the constructor and back to 0 by ReleaseAll or freeMembers.
    /// Local_OpenOneInstance returns 0 while it is 0.
    /// </summary>
    public static int initialized = 0;
    /// <summary>
    /// Created once by the static initialiser, which runs the constructor that sets initialized.
    /// </summary>
    private static ThreadInfo instance = new ThreadInfo();

    /// <summary>
    /// Returns FPA_INVALID_NO for slot 64 or above, and 0 when the slot is already open or the
    /// class has been released. Otherwise it returns the worker's result for call 6, or one of the
    /// two restart codes if the worker does not take the call within g_short_timeout seconds.
    /// </summary>
    public static unsafe int Local_OpenOneInstance(byte fpa)
    {
        if ((fpa >= GenericFPAFuncs.MAX_FPA_INDEX))
        {
            return GenericFPAFuncs.FPA_INVALID_NO;
        }

        // Slots are 0-based here, so the byte is used directly as an array index.
        int fpa_adj = fpa;
        ThreadInfo the_inst = ThreadInfo.instance;

        if (initialized == 0)
        {
            return 0;
        }

        // The device is already active.
        if (the_inst.enabled[fpa_adj] == true)
        {
            return 0;
        }

        // The device is initialized but may only be disabled.
        if (the_inst.init[fpa_adj] == true)
        {
            return 0;
        }

        ThreadInfo.FuncCall aFuncData;
        // The lock is held while the thread is started and the mailbox is written; Monitor.Pulse
        // is only allowed while the lock is held.
        object locky = the_inst.locks[fpa_adj];

        Monitor.Enter(locky);

        Thread tr = new Thread(ThreadProc);

        the_inst.threads[fpa_adj] = tr;
        the_inst.stops[fpa_adj] = false;
        the_inst.exitStatus[fpa_adj] = false;
        // The slot number is passed to ThreadProc as the start argument, boxed as an object.
        tr.Start(fpa_adj);

        aFuncData = the_inst.funcData[fpa_adj];

        // Every field is reset, so no parameter or result from the previous call is left in the
        // shared mailbox.
        aFuncData.funcId = 6;
        aFuncData.param1 = null;
        aFuncData.param2 = null;
        aFuncData.param3 = null;
        aFuncData.param4 = null;
        aFuncData.param5 = null;
        aFuncData.result = null;

        // The request flag is set last, after all the mailbox fields are written.
        the_inst.requests[fpa_adj] = true;

        Monitor.Pulse(locky);
        Monitor.Exit(locky);

        DateTime startTime = DateTime.Now;
        TimeSpan duration = new TimeSpan();
        bool timeout_status = false;

        // Polls with Module1.Sleep(10) between checks until the flag is cleared or g_short_timeout
        // seconds have passed. With a timeout of 1, the wait ends after about one second.
        if (the_inst.requests[fpa_adj] == true)
        {
            do
            {
                duration = DateTime.Now - startTime;
                if ((duration.TotalSeconds >= Module1.g_short_timeout))
                {
                    timeout_status = true;
                    break;
                }

                Module1.Sleep(10);
            }
            while ((the_inst.requests[fpa_adj] == true));
        }

        // A worker that did not take the call is aborted and restarted. The outcome is reported as
        // -16 if the forced reopen returned 1 and as -32 otherwise, never as the open result
        // itself.
        if (timeout_status == true)
        {
            int retval;

            if (Local_ForcedReopenInstance((byte)fpa_adj) == (1))
                retval = (GenericFPAFuncs.FPA_TIMEOUT_RESTART_SUCCESS);
            else
                retval = (GenericFPAFuncs.FPA_TIMEOUT_RESTART_FAILURE);

            return retval;
        }

        Monitor.Enter(locky);

        // The result pointer is cast to int; 1 means success, and any other value is returned
        // unchanged.
        int TheRetVal = (int)aFuncData.result;

        if (TheRetVal == 1)
        {
            the_inst.init[(fpa_adj)] = true;
            the_inst.enabled[(fpa_adj)] = true;
        }

        // Failure, kill the thread and get on with it...
        else
        {
            // init stays false, so a later open of this slot goes through the full start again
            // with a new thread.
            the_inst.stops[(fpa_adj)] = true;
            Monitor.Pulse(locky);
        }

        Monitor.Exit(locky);

        return TheRetVal;
    }

    /// <summary>
    /// Aborts the slot's worker, waits up to 2 seconds for it to die and resets all slot state. It
    /// then runs call 14 and call 6 on a new worker, each with a fixed 5-second limit. Returns 1
    /// only when both calls return 1 in time, and 0 on a timeout. Otherwise it returns call 14's
    /// result, or the failing result of call 6.
    /// </summary>
    public static unsafe int Local_ForcedReopenInstance(byte fpa)
    {
        if ((fpa >= GenericFPAFuncs.MAX_FPA_INDEX))
        {
            return GenericFPAFuncs.FPA_INVALID_NO;
        }

        int fpa_adj = fpa;
        ThreadInfo the_inst = ThreadInfo.instance;

        Thread victim = the_inst.threads[(fpa_adj)];
        victim.Abort();

        DateTime startTime = DateTime.Now;
        TimeSpan duration = new TimeSpan();

        // The wait is capped at 2 seconds, and the slot is reset even if the old thread is still
        // alive.
        if (victim.IsAlive)
        {
            do
            {
                duration = DateTime.Now - startTime;
                if ((duration.TotalSeconds >= 2))
                    break;

                Module1.Sleep(10);
            }
            while (victim.IsAlive);
        }

        // Reinitialize, just to be safe :
        the_inst.locks[(fpa_adj)] = new object();
        // All flags go back to their constructor values, so the slot counts as neither opened nor
        // enabled until call 6 succeeds below.
        the_inst.requests[(fpa_adj)] = false;
        the_inst.stops[(fpa_adj)] = false;
        the_inst.enabled[(fpa_adj)] = false;
        the_inst.init[(fpa_adj)] = false;
        the_inst.exitStatus[(fpa_adj)] = false;

        ThreadInfo.FuncCall aFuncData;
        object locky = the_inst.locks[(fpa_adj)];  // Do not use the global lock, otherwise we would 
        // have to wait fot the device to respond on ANY 
        // device before issuing commands to a specific other device.
        Monitor.Enter(locky);

        Thread tr = new Thread(ThreadProc);

        the_inst.threads[(fpa_adj)] = tr;
        tr.Start(fpa_adj);

        aFuncData = the_inst.funcData[fpa_adj];

        // Call 14 runs first and call 6 runs below, both through the same mailbox.
        aFuncData.funcId = 14;
        aFuncData.param1 = null;
        aFuncData.param2 = null;
        aFuncData.param3 = null;
        aFuncData.param4 = null;
        aFuncData.param5 = null;
        aFuncData.result = null;

        the_inst.requests[(fpa_adj)] = true;

        Monitor.Pulse(locky);
        Monitor.Exit(locky);

        DateTime startTime2 = DateTime.Now;
        bool timeout_status = false;
        TimeSpan duration2 = new TimeSpan();

        // Uses a fixed 5-second limit rather than g_short_timeout.
        if (the_inst.requests[(fpa_adj)] == true)
        {
            do
            {
                duration2 = DateTime.Now - startTime2;
                if ((duration2.TotalSeconds >= 5))
                {
                    timeout_status = true;
                    break; 
                }

                Module1.Sleep(10);
            }
            while ((the_inst.requests[(fpa_adj)] == true));
        }

        // Read before the timeout check; on a timeout this value is discarded and 0 is returned.
        int TheRetVal = (int)aFuncData.result;

        if ((timeout_status == true))
        {
            // The new thread hangs as well: kill it, and the slot gets a new lock.
            the_inst.threads[(fpa_adj)].Abort();
            // init and enabled stay false from the reset above, so the slot stays closed.
            the_inst.locks[(fpa_adj)] = new object();
            return 0;
        }

        // Re-open it :
        Monitor.Enter(locky);

        // The same FuncCall object is rewritten with call 6, so call 14's result no longer sits in
        // the mailbox and survives only in TheRetVal.
        aFuncData = the_inst.funcData[fpa_adj];

        aFuncData.funcId = 6;
        aFuncData.param1 = null;
        aFuncData.param2 = null;
        aFuncData.param3 = null;
        aFuncData.param4 = null;
        aFuncData.param5 = null;
        aFuncData.result = null;

        the_inst.requests[(fpa_adj)] = true;

        Monitor.Pulse(locky);
        Monitor.Exit(locky);

        DateTime startTime3 = DateTime.Now;
        // now wait for the other thread to read the call...
        bool timeout_status2 = false;
        TimeSpan duration3 = new TimeSpan();

        // The second wait, again capped at 5 seconds.
        if (the_inst.requests[(fpa_adj)] == true)
        {
            do
            {
                duration3 = DateTime.Now - startTime3;
                if ((duration3.TotalSeconds >= 5))
                {
                    timeout_status2 = true;
                    break; 
                }

                Module1.Sleep(10);
            }
            while ((the_inst.requests[(fpa_adj)] == true));
        }

        Monitor.Enter(locky);

        // The slot is back only if the reopen has worked as well :
        if ((TheRetVal == 1))
            TheRetVal = (timeout_status2 == true) ? 0 : (int)aFuncData.result;

        // This is the only place where init and enabled are set again.
        if ((TheRetVal == 1) && (timeout_status2 == false))
        {
            the_inst.init[(fpa_adj)] = true;
            the_inst.enabled[(fpa_adj)] = true;
        }
        // Terrible failure or Timeout, try to kill the thread once and for all !
        else
        {
            the_inst.stops[(fpa_adj)] = true;
            the_inst.threads[(fpa_adj)].Abort();
            Monitor.Pulse(locky);
            // The killed thread may die holding its lock, so the slot gets a new one.
            the_inst.locks[(fpa_adj)] = new object();
        }

        // Releases the object held in locky, which is the one entered above; the slot's new lock
        // was never entered.
        Monitor.Exit(locky);

        return TheRetVal;
    }

    /// <summary>
    /// Returns FPA_INVALID_NO for slot 64 or above, and 0 for a slot that was never opened. Returns
    /// FPA_TIMEOUT_RESTART_FAILURE when the worker is still busy after g_short_timeout seconds, and
    /// otherwise the result of call 14.
    /// </summary>
    public static unsafe int Local_CloseOneInstance(byte fpa)
    {
        if ((fpa >= GenericFPAFuncs.MAX_FPA_INDEX))
        {
            return GenericFPAFuncs.FPA_INVALID_NO;
        }

        int fpa_adj = fpa;
        ThreadInfo the_inst = ThreadInfo.instance;

        // This means that the thread has already closed and the thread terminated already
        // so there is no additional work to be done...
        if (the_inst.init[(fpa_adj)] == false)
        {
            return 0;
        }

        ThreadInfo.FuncCall aFuncData;
        object locky = the_inst.locks[fpa_adj];
        Monitor.Enter(locky);

        aFuncData = the_inst.funcData[fpa_adj];

        aFuncData.funcId = 14;
        aFuncData.param1 = null;
        aFuncData.param2 = null;
        aFuncData.param3 = null;
        aFuncData.param4 = null;
        aFuncData.param5 = null;
        aFuncData.result = null;

        the_inst.requests[(fpa_adj)] = true;
        // Stop is set in the same locked step as the request, so the worker is asked to end after
        // this call.
        the_inst.stops[(fpa_adj)] = true;

        Monitor.Pulse(locky);
        Monitor.Exit(locky);

        Thread tr = the_inst.threads[(fpa_adj)];
        DateTime startTime = DateTime.Now;
        TimeSpan duration = new TimeSpan();
        bool bBusy = false;
        bool bTimedOut = false;

        // The slot counts as busy while the request has not been taken, the thread is alive, or
        // exitStatus is still false; all three must clear before the result is read.
        do
        {
            bBusy = the_inst.requests[(fpa_adj)];
            bBusy = bBusy || tr.IsAlive;
            bBusy = bBusy || !the_inst.exitStatus[(fpa_adj)];

            duration = DateTime.Now - startTime;
            // The limit is checked on each pass, so a slot that never sets exitStatus ends up here
            // after g_short_timeout seconds.
            if ((duration.TotalSeconds >= Module1.g_short_timeout))
            {
                bTimedOut = true;
                break;
            }
            Module1.Sleep(10);
        }
        while (bBusy);

        if (bTimedOut)
        {
            // The thread did not terminate in time: kill it and reset the slot.
            the_inst.threads[(fpa_adj)].Abort();

            IDisposable disposableLock = the_inst.locks[(fpa_adj)] as IDisposable;
            if ((disposableLock != null))
            {
                disposableLock.Dispose();
            }

            // Slot state goes back to its constructor values with a new lock, so the slot can be
            // opened again.
            the_inst.locks[(fpa_adj)] = new object();
            the_inst.requests[(fpa_adj)] = false;
            the_inst.stops[(fpa_adj)] = false;
            the_inst.enabled[(fpa_adj)] = false;
            the_inst.init[(fpa_adj)] = false;
            the_inst.exitStatus[(fpa_adj)] = false;

            return GenericFPAFuncs.FPA_TIMEOUT_RESTART_FAILURE;
        }

        // locky is still the slot's lock on this path, because only the timeout branch replaces
        // it.
        Monitor.Enter(locky);

        int TheRetVal = (int)aFuncData.result;

        // The worker has ended even if the close failed, so the slot is free again.
        the_inst.stops[(fpa_adj)] = false;
        the_inst.enabled[(fpa_adj)] = false;
        the_inst.init[(fpa_adj)] = false;
        the_inst.exitStatus[(fpa_adj)] = false;

        Monitor.Exit(locky);

        // The finished thread is dropped, and the next open creates a new one.
        the_inst.threads[(fpa_adj)] = null;

        return TheRetVal;
    }

    /// <summary>
    /// Private, so the static field holds the only instance. Each slot gets its own lock and a
    /// FuncCall whose funcId is -1.
    /// </summary>
    private ThreadInfo()
    {
        this.globalLock = new object();
        this.locks = new object[GenericFPAFuncs.MAX_FPA_INDEX];
        this.requests = new bool[GenericFPAFuncs.MAX_FPA_INDEX];
        this.stops = new bool[GenericFPAFuncs.MAX_FPA_INDEX];
        this.enabled = new bool[GenericFPAFuncs.MAX_FPA_INDEX];
        this.init = new bool[GenericFPAFuncs.MAX_FPA_INDEX];
        this.threads = new Thread[GenericFPAFuncs.MAX_FPA_INDEX];
        this.exitStatus = new bool[GenericFPAFuncs.MAX_FPA_INDEX];  // fixes thread kill timing bugs

        this.funcData = new ThreadInfo.FuncCall[GenericFPAFuncs.MAX_FPA_INDEX];

        // -1 marks that no slot is selected; GetFPAIndex reports it as 255.
        this.fpa_index = -1;

        int i = 0;

       do
       {
           // Init all lock objects
           locks[i] = new Object();
           requests[i] = false;
           stops[i] = false;
           enabled[i] = false;
           init[i] = false;
           exitStatus[(i)] = false;

           funcData[i] = new ThreadInfo.FuncCall();

           i = (i + 1);
       }
       while ((i < GenericFPAFuncs.MAX_FPA_INDEX));

       // Set only after every slot is filled, because the static methods treat 1 as ready.
       initialized = 1;
    }

    /// <summary>
    /// Disposes and clears each slot's lock and mailbox, then drops every array and sets
    /// initialized to 0. Does nothing if the instance is already released.
    /// </summary>
    private void ReleaseAll()
    {
        if ((initialized != 0))
        {
            int i = 0;

            do
            {
                IDisposable disposableLock = locks[i] as IDisposable;
                if ((disposableLock != null))
                {
                    disposableLock.Dispose();
                }

                locks[i] = null;

                IDisposable disposableCall = funcData[i] as IDisposable;
                if ((disposableCall != null))
                {
                    disposableCall.Dispose();
                }
                funcData[i] = null;

                i = (i + 1);
            }
            while (i < GenericFPAFuncs.MAX_FPA_INDEX);

            // Unlike freeMembers, the arrays themselves are dropped, so the slot accessors must
            // not be called on this instance afterwards.
            threads = null;
            locks = null;
            requests = null;
            stops = null;
            enabled = null;
            init = null;
            funcData = null;
            exitStatus = null;

            initialized = 0;
        }
    }

    /// <summary>
    /// Always the same static instance, even after Dispose, which clears its contents but does not
    /// replace it.
    /// </summary>
    public static ThreadInfo getInstance()
    {
        return ThreadInfo.instance;
    }

    /// <summary>
    /// Acquire and Release must be paired on the same thread; Monitor.Exit throws
    /// SynchronizationLockException when called by a thread that does not own the lock.
    /// </summary>
    public void GlobalLockAcquire()
    {
        Monitor.Enter(globalLock);
    }

    public void GlobalLockRelease()
    {
        Monitor.Exit(globalLock);
    }

    /// <summary>
    /// Returns the lock current at the time of the call; a forced reopen or a close timeout can
    /// replace it later.
    /// </summary>
    public Object GetLock(int index)
    {
        return locks[index];
    }

    /// <summary>
    /// Replaces the slot's lock without entering the old one; any thread still holding the old
    /// object keeps it.
    /// </summary>
    public void CreateNewLockObject(int index)
    {
        locks[index] = new Object();
    }

    public bool GetStop(int index)
    {
        return stops[index];
    }

    public void SetStop(int index, bool val)
    {
        stops[index] = val;
    }

    public bool GetRequest(int index)
    {
        return requests[index];
    }

    public void SetRequest(int index, bool val)
    {
        requests[index] = val;
    }

    public bool GetExitStatus(int index)
    {
        return exitStatus[(index)];
    }

    public void SetExitStatus(int index, bool val)
    {
        exitStatus[(index)] = val;
    }

    /// <summary>
    /// FuncCall is a class, so this returns the shared mailbox itself, and changes made through it
    /// are seen by the worker and the waiting caller.
    /// </summary>
    public FuncCall GetFuncData(int index)
    {
        return funcData[index];
    }

    public bool GetEnabled(int index)
    {
        return enabled[index];
    }

    public void SetEnabled(int index, bool val)
    {
        enabled[index] = val;
    }


    public bool GetInit(int index)
    {
        return init[index];
    }

    public void SetInit(int index, bool val)
    {
        init[index] = val;
    }


    public void SetThread(int index, Thread tr)
    {
        threads[index] = tr;
    }
    public Thread GetThread(int index)
    {
        return threads[index];
    }

    ///////////////////////////////////////////////////////////
    // non-lock ThreadInfo settings
    ///////////////////////////////////////////////////////////

    public int SetFPAIndex(byte index)
    {
        // A byte is never negative, so values 0 to 64 are stored and 65 to 255 give
        // FPA_INVALID_NO.
        if ((index > GenericFPAFuncs.MAX_FPA_INDEX))
        {
            return GenericFPAFuncs.FPA_INVALID_NO;
        }

        fpa_index = index;
        return 1;
    }


    public byte GetFPAIndex()
    {
        // The cast gives 255 for the initial -1.
        return (byte)fpa_index;
    }

    /// <summary>
    /// Works like ReleaseAll, but keeps the arrays and the thread references, and also resets the
    /// selected index to -1.
    /// </summary>
    public void freeMembers()
    {
        if ((initialized != 0))
        {
            int i = 0;

            do
            {
                IDisposable disposableLock = locks[i] as IDisposable;
                if ((disposableLock != null))
                {
                    disposableLock.Dispose();
                }

                locks[i] = null;

                IDisposable disposableCall = funcData[i] as IDisposable;
                if ((disposableCall != null))
                {
                    disposableCall.Dispose();
                }
                funcData[i] = null;

                i = (i + 1);
            }
            while (i < GenericFPAFuncs.MAX_FPA_INDEX);

            initialized = 0;
            fpa_index = -1;
        }
    }

    #region " IDisposable Support "
    /// <summary>
    /// Only the disposing path releases state; a call with false does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if ((disposing))
        {
            // Free other state (managed objects).
            ReleaseAll();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime not to finalize this object once ReleaseAll has run.
        GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// Mailbox for one call to a slot worker: a numeric call id, up to five raw pointer parameters
    /// and a raw pointer result. The pointer fields need an unsafe context.
    /// </summary>
    public class FuncCall
    {
        /// <summary>
        /// -1 after construction; the callers here write 6 or 14 before each request.
        /// </summary>
        public int funcId;
        public unsafe void* param1;
        public unsafe void* param2;
        public unsafe void* param3;
        public unsafe void* param4;
        public unsafe void* param5;
        public unsafe void* result;
        public unsafe FuncCall()
        {
            this.funcId = -1;
            this.param5 = null;
            this.param4 = null;
            this.param3 = null;
            this.param2 = null;
            this.param1 = null;
            this.result = null;
        }
    }
}
}
