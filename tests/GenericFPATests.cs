// The slot table is one per process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GenericFPA.Tests {
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Every test shares the single slot table, so each one sets Attached itself and leaves cleanup to
/// Dispose.
/// </summary>
public class GenericFPATests : IDisposable
{
    /// <summary>
    /// The timeouts are read when each test instance is built, so Dispose can put back whatever a
    /// test changed.
    /// </summary>
    private readonly ThreadInfo the_inst = ThreadInfo.getInstance();
    private readonly int short_timeout = Module1.g_short_timeout;
    private readonly int long_timeout = Module1.g_long_timeout;

    // Closes what a test opened and puts the bench and the timeouts back.
    public void Dispose()
    {
        // The delay and timeouts are reset before closing, so the close answers at once rather
        // than timing out.
        FpaAdapters.ResponseDelay = 0;
        Module1.g_short_timeout = short_timeout;
        Module1.g_long_timeout = long_timeout;
        GenericFPAFuncs.F_CloseInstances();
        // Attached drops to 0 only after the close, so the adapters can still answer that close.
        FpaAdapters.Attached = 0;
    }

    [Fact]
    public void OpensPluggedInSlotsAndClosesThemAll()
    {
        FpaAdapters.Attached = 2;

        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(1));
        // Slot 2 is past Attached = 2, so the adapter answers 0.
        Assert.Equal(0, ThreadInfo.Local_OpenOneInstance(2));
        Assert.True(the_inst.GetInit(0) && the_inst.GetEnabled(0));
        Assert.True(the_inst.GetInit(1) && the_inst.GetEnabled(1));
        Assert.False(the_inst.GetInit(2));

        // Closing all answers 1 when something was open; with nothing open it answers 0.
        Assert.Equal(1, GenericFPAFuncs.F_CloseInstances());
        for (int i = 0; i < GenericFPAFuncs.MAX_FPA_INDEX; i++)
        {
            Assert.False(the_inst.GetInit(i));
        }
    }

    [Fact]
    public void OpenRefusesAnInvalidOrOpenSlot()
    {
        FpaAdapters.Attached = 1;

        // MAX_FPA_INDEX is the first slot number out of range. The status numbering starts at 1,
        // so both 0 and MAX_FPA_INDEX + 1 are rejected.
        Assert.Equal(GenericFPAFuncs.FPA_INVALID_NO, ThreadInfo.Local_OpenOneInstance(GenericFPAFuncs.MAX_FPA_INDEX));
        Assert.Equal(GenericFPAFuncs.FPA_INVALID_NO, GenericFPAFuncs.F_LastStatus(0));
        Assert.Equal(GenericFPAFuncs.FPA_INVALID_NO, GenericFPAFuncs.F_LastStatus(GenericFPAFuncs.MAX_FPA_INDEX + 1));

        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        Thread worker = the_inst.GetThread(0);
        // Opening a slot that is already open answers 0 and leaves its worker in place.
        Assert.Equal(0, ThreadInfo.Local_OpenOneInstance(0));
        Assert.Same(worker, the_inst.GetThread(0));
        Assert.True(worker.IsAlive);
    }

    [Fact]
    public void OpenThatTimesOutReopensTheSlot()
    {
        FpaAdapters.Attached = 1;
        // Each call takes 1.5 s against a 1 s short timeout, so the first open times out and the
        // slot is reopened.
        FpaAdapters.ResponseDelay = 1500;
        GenericFPAFuncs.F_Set_Timeout_Short(1);

        Assert.Equal(GenericFPAFuncs.FPA_TIMEOUT_RESTART_SUCCESS, ThreadInfo.Local_OpenOneInstance(0));
        Assert.True(the_inst.GetInit(0) && the_inst.GetEnabled(0));
        Assert.True(the_inst.GetThread(0).IsAlive);

        // When the reopen's close hangs too, the slot is given up and its thread ends.
        FpaAdapters.ResponseDelay = 5500;
        // Slot 1 lies past Attached = 1, so no answer from the adapter there could be a success
        // either.
        Assert.Equal(GenericFPAFuncs.FPA_TIMEOUT_RESTART_FAILURE, ThreadInfo.Local_OpenOneInstance(1));
        // The given-up slot's worker is expected to end within a second.
        Assert.True(the_inst.GetThread(1).Join(1000));
    }

    [Fact]
    public void ForcedReopenRunsTheSlotOnANewWorker()
    {
        FpaAdapters.Attached = 1;
        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        Thread old_worker = the_inst.GetThread(0);

        Assert.Equal(1, ThreadInfo.Local_ForcedReopenInstance(0));
        Assert.NotSame(old_worker, the_inst.GetThread(0));
        Assert.False(old_worker.IsAlive);
        Assert.True(the_inst.GetThread(0).IsAlive);
        Assert.True(the_inst.GetInit(0) && the_inst.GetEnabled(0));

        // The adapter is pulled out after the reopen's close and before its open.
        FpaAdapters.ResponseDelay = 500;
        // Funcid 14 is a close and 6 an open in the worker's switch. The thread waits to see both
        // in turn, then unplugs the adapter. The 500 ms delay keeps the open waiting long enough
        // for the change to land.
        Thread unplug = new Thread(() =>
        {
            while (the_inst.GetFuncData(0).funcId != 14) Thread.Sleep(1);
            while (the_inst.GetFuncData(0).funcId != 6) Thread.Sleep(1);
            FpaAdapters.Attached = 0;
        }) { IsBackground = true };
        unplug.Start();
        Assert.Equal(0, ThreadInfo.Local_ForcedReopenInstance(0));
        Assert.False(the_inst.GetInit(0) || the_inst.GetEnabled(0));

        // The killed worker leaves the slot free to open again.
        FpaAdapters.Attached = 1;
        int answer = 0;
        // The open runs on its own thread with a 5 s join, so a slot that stays held fails the
        // test rather than blocking it.
        Thread open_again = new Thread(() => answer = ThreadInfo.Local_OpenOneInstance(0)) { IsBackground = true };
        open_again.Start();
        Assert.True(open_again.Join(5000));
        Assert.Equal(1, answer);
    }

    [Fact]
    public void CloseEndsTheWorkerRefusesAClosedSlotAndResetsOnTimeout()
    {
        FpaAdapters.Attached = 1;
        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        Thread worker = the_inst.GetThread(0);

        Assert.Equal(1, ThreadInfo.Local_CloseOneInstance(0));
        Assert.False(worker.IsAlive);
        Assert.False(the_inst.GetInit(0) || the_inst.GetEnabled(0));
        // A slot that is already closed answers 0.
        Assert.Equal(0, ThreadInfo.Local_CloseOneInstance(0));

        // A close that the adapter refuses still ends the worker and frees the slot.
        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        FpaAdapters.Attached = 0;
        // The adapter answers 0 here, yet the second close also answers 0, which shows the slot
        // was freed.
        Assert.Equal(0, ThreadInfo.Local_CloseOneInstance(0));
        Assert.Equal(0, ThreadInfo.Local_CloseOneInstance(0));
        FpaAdapters.Attached = 1;

        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
        FpaAdapters.ResponseDelay = 1500;
        // The close takes 1.5 s against a 1 s timeout, so it ends in restart failure with the slot
        // cleared.
        GenericFPAFuncs.F_Set_Timeout_Short(1);
        Assert.Equal(GenericFPAFuncs.FPA_TIMEOUT_RESTART_FAILURE, ThreadInfo.Local_CloseOneInstance(0));
        Assert.False(the_inst.GetInit(0) || the_inst.GetEnabled(0));
    }

    [Fact]
    public void CloseAllWithNothingOpenAnswersZero()
    {
        Assert.Equal(0, GenericFPAFuncs.F_CloseInstances());
    }

    [Fact]
    public void FpaIndexKeepsAValidIndexOnly()
    {
        // A valid index is stored and answered with 1. MAX_FPA_INDEX + 1 is refused, and 5 stays
        // in place.
        Assert.Equal(1, GenericFPAFuncs.F_Set_FPA_index(5));
        Assert.Equal(5, GenericFPAFuncs.F_Get_FPA_index());
        Assert.Equal(GenericFPAFuncs.FPA_INVALID_NO, GenericFPAFuncs.F_Set_FPA_index(GenericFPAFuncs.MAX_FPA_INDEX + 1));
        Assert.Equal(5, GenericFPAFuncs.F_Get_FPA_index());
    }

    [Fact]
    public void EnableAndDisableTouchOpenSlotsOnly()
    {
        FpaAdapters.Attached = 1;
        Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));

        GenericFPAFuncs.F_Disable_FPA_index(0);
        Assert.False(the_inst.GetEnabled(0));
        GenericFPAFuncs.F_Enable_FPA_index(0);
        Assert.True(the_inst.GetEnabled(0));

        // Slot 1 was never opened, so enabling it has no effect.
        GenericFPAFuncs.F_Enable_FPA_index(1);
        Assert.False(the_inst.GetEnabled(1));
    }

    [Fact]
    public void TraceWritesBetweenOnAndOffOnly()
    {
        const string trace_file = "GenericFPA_trace.txt";
        // The trace file only grows across runs, so only the lines added after this count are
        // compared.
        int before = File.Exists(trace_file) ? File.ReadAllLines(trace_file).Length : 0;

        GenericFPAFuncs.F_Trace_ON();
        Assert.Equal(GenericFPAFuncs.GenericDLL_VERSION, GenericFPAFuncs.F_GenericDLLVer());
        GenericFPAFuncs.F_Trace_OFF();
        // This call comes after TRACE-OFF, so it must not add a line.
        GenericFPAFuncs.F_GenericDLLVer();

        string[] lines = File.ReadAllLines(trace_file);
        Assert.Equal(new[] {
            "=============== TRACE-ON =================",
            "F_GenericDLLVer",
            "=============== TRACE-OFF =================" }, lines.Skip(before));
    }

    [Fact]
    public void SettingsAreKeptAndClamped()
    {
        Assert.Equal(3, GenericFPAFuncs.F_Set_Timeout_Short(3));
        // Values below 1 are stored as 1, and each setter answers the value it kept.
        Assert.Equal(1, GenericFPAFuncs.F_Set_Timeout_Short(0));
        Assert.Equal(1, Module1.g_short_timeout);
        Assert.Equal(30, GenericFPAFuncs.F_Set_Timeout_Long(30));
        Assert.Equal(1, GenericFPAFuncs.F_Set_Timeout_Long(-1));
        Assert.Equal(1, Module1.g_long_timeout);

        Assert.Equal(1, GenericFPAFuncs.F_Debug_Enable());
        Assert.Equal(1, Module1.g_debug_mode);
        Assert.Equal(0, GenericFPAFuncs.F_Debug_Disable());
        Assert.Equal(0, Module1.g_debug_mode);
    }

    [Fact]
    public void ReleasedSlotTableOpensNothing()
    {
        // Both release paths must leave slot 0 unopenable even with an adapter attached.
        // AppDomain.CreateDomain works only on .NET Framework.
        Assert.Equal(0, OpenInFreshDomain(ReleaseByDispose));
        Assert.Equal(0, OpenInFreshDomain(ReleaseByFreeMembers));
    }

    private static void ReleaseByDispose()
    {
        ThreadInfo.getInstance().Dispose();
        OpenSlotZero();
    }

    private static void ReleaseByFreeMembers()
    {
        ThreadInfo.getInstance().freeMembers();
        OpenSlotZero();
    }

    private static void OpenSlotZero()
    {
        FpaAdapters.Attached = 1;
        // A CrossAppDomainDelegate returns nothing, so the answer travels back through the
        // domain's data.
        AppDomain.CurrentDomain.SetData("answer", ThreadInfo.Local_OpenOneInstance(0));
    }

    // The slot table is one per process, so each release runs in an AppDomain of its own.
    private static int OpenInFreshDomain(CrossAppDomainDelegate release)
    {
        // The copied setup lets the new domain load the same assemblies. It also gets its own copy
        // of every static, including the slot table.
        AppDomain domain = AppDomain.CreateDomain("release", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(release);
            // The answer is read inside try, before finally unloads the domain and drops its
            // statics.
            return (int)domain.GetData("answer");
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }
}
}
