// The slot table is one per process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GenericFPA.Tests {
using Xunit;

public class SlotTests
{
    [Fact]
    public void OpensPluggedInSlotsAndClosesThemAll()
    {
        ThreadInfo the_inst = ThreadInfo.getInstance();
        FpaAdapters.Attached = 2;
        try
        {
            Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(0));
            Assert.Equal(1, ThreadInfo.Local_OpenOneInstance(1));
            Assert.Equal(0, ThreadInfo.Local_OpenOneInstance(2));
            Assert.True(the_inst.GetInit(0) && the_inst.GetEnabled(0));
            Assert.True(the_inst.GetInit(1) && the_inst.GetEnabled(1));
            Assert.False(the_inst.GetInit(2));

            Assert.Equal(1, GenericFPAFuncs.F_CloseInstances());
            for (int i = 0; i < GenericFPAFuncs.MAX_FPA_INDEX; i++)
            {
                Assert.False(the_inst.GetInit(i));
            }
        }
        finally
        {
            GenericFPAFuncs.F_CloseInstances();
            FpaAdapters.Attached = 0;
        }
    }
}
}
