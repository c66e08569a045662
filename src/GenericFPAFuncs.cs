/*
 * Exposes the library's static entry points and numeric codes: slot calls are passed to the
 * ThreadInfo singleton, while trace, debug and timeout settings are kept in Module1 globals, and
 * the waits in ThreadInfo read the short timeout from there. F_CloseInstances walks slots 0 to
 * MAX_FPA_INDEX - 1, asks each slot to close, and then releases the modbus library handle. The
 * negative constants are return codes of the slot functions, and the power-of-two constants are
 * single status bits.
 */
namespace GenericFPA {
using System;

public class GenericFPAFuncs
{
    /// <summary>
    /// Returned unchanged by F_GenericDLLVer.
    /// </summary>
    public const int GenericDLL_VERSION = 371;  // Decimal equivalent of 0x173
    public const int CONFSEL_VALIDATE = 0;
    public const int CONFSEL_VALUE = 1;
    public const int CONFSEL_MIN = 2;
    public const int CONFSEL_MAX = 3;
    public const int CONFSEL_DEFAULT = 4;

    public const int REPORT_MESSAGE_MAX_SIZE = 2000;

    // The max number of target devices is limited to 6.
    public const int MAX_TARGET_DEVICE_NUMBER = 6;

    public const int MAX_USB_DEV_NUMBER = 64;
    /// <summary>
    /// Sizes every per-slot array in ThreadInfo, where slot numbers 0 to 63 are valid; F_LastStatus
    /// instead takes 1 to 64.
    /// </summary>
    public const int MAX_FPA_INDEX = 64;

    public const int ALL_ACTIVE_FPA = 0;
    /// <summary>
    /// Negative values cannot clash with the 0 and 1 results that slot calls return. FPA_INVALID_NO
    /// comes from the range checks, and the two restart codes come from a timed-out open.
    /// </summary>
    public const int FPA_UNMATCHED_RESULTS = -1;
    public const int FPA_INVALID_NO = -2;
    public const int ANY_FPA = -4;
    public const int FPA_TIMEOUT_RESTART_SUCCESS = -16;
    public const int FPA_TIMEOUT_RESTART_FAILURE = -32;

    /// <summary>
    /// Powers of two, like the code-area values below, so several can be set in one status word as
    /// bit flags.
    /// </summary>
    public const int PRG_ADAPTER_NOT_DETECTED = 4;    // Error Detected bit if Programmer has not been detected
    public const int TERMINATED_VCC_TOO_LOW = 32;

    public const int CODE_IN_ROM = 16;      // Code Area is mapped in ROM
    public const int CODE_IN_RAM = 32;
    public const int CODE_OUT_OF_FLASH = 64;
    public const int CODE_OVERWRITTEN = 128;
    public const int PASSWORD_NOT_FOUND = 256;
    public const int INVALID_CODE_FILE = 512;
    public const int OPEN_FILE_OR_READ_ERR = 8;

    public const int FILE_TI_FORMAT = 1;              // Texas Instruments
    public const int FILE_MOTOROLA_FORMAT = 2;
    public const int FILE_INTEL_FORMAT = 3;

    /// <summary>
    /// Extensions are stored without a leading dot, and Motorola files have three accepted
    /// extensions.
    /// </summary>
    public const string FILE_TI_EXT = "txt";
    public const string FILE_MOTOROLA_EXT = "s19";
    public const string FILE_MOTOROLA_EXT2 = "s28";
    public const string FILE_MOTOROLA_EXT3 = "s37";
    public const string FILE_INTEL_EXT = "hex";

    public const string C2000_DLL_TYPE = "C2000";
    public const string CC_DLL_TYPE = "CC";
    public const string CC_GP_DLL_TYPE = "CC-GP";
    public const string ARM_DLL_TYPE = "ARM";
    public const string ARM_GP_DLL_TYPE = "ARM-GP";
    public const string MSP_DLL_TYPE = "MSP";
    public const string MSP_GP_DLL_TYPE = "MSP-GP";
    public const string FPM_DLL_TYPE = "M";
    public const string GPM_DLL_TYPE = "M-GP";
    public const string IMOTION_DLL_TYPE = "IMOTION";
    public const string IMOTION_GP_DLL_TYPE = "IMOTION-GP";

    public const int GANG_SIZE = 6;                    // UI sockets per programmer
    public const int FPA_LABEL_SIZE = 80;              // Socket labels (administrative purposes)

    public const int ADAPTER_HARDWARE_PN_SIZE = 16;
    public const int ADAPTER_DESCRIPTION_SIZE = 32;
    public const int XS_ADC_NUM_MEMBERS = 13;
    /// <summary>
    /// The NORROTIA codes -8 to -13 sit apart from the FPA codes -1, -2, -4, -16 and -32.
    /// </summary>
    public const int NORROTIA_CALLED = -8;
    public const int NORROTIA_BUSY = -9;
    public const int NORROTIA_IMPL = -10;
    public const int NORROTIA_ENOTIMP = -11;
    public const int NORROTIA_ERANGE = -12;
    public const int NORROTIA_ENOINIT = -13;

    public static unsafe int F_CloseInstances()
    {
        // s becomes 1 if any slot's close returns 1, and stays 0 otherwise. That includes the case
        // where no slot was open, since slots that were never initialised return 0.
        int s = 0;
        int i = 0;

        do
        {
            // i runs from 0 to 63 and is cast to byte, matching the 0-based slot range that
            // Local_CloseOneInstance accepts.
            if (((ThreadInfo.Local_CloseOneInstance((byte)i)) == 1))
            {
                s = 1;
            }
            i = (i + 1);
        }
        while ((i < MAX_FPA_INDEX));

        if ((Module1.g_h_modbusdll != null))
        {
            Module1.FreeLibrary(Module1.g_h_modbusdll);
        }
        // Set to null even when it already was, so a second call skips FreeLibrary.
        Module1.g_h_modbusdll = null;

        return s;
    }

    // Settings used by many DLL levels but must be put on the thread

    public static int F_Set_FPA_index(byte fpa)
    {
        // Returns 1 on success or FPA_INVALID_NO for an index above MAX_FPA_INDEX. The stored
        // index is shared by all callers, because ThreadInfo has a single instance.
        return (ThreadInfo.getInstance().SetFPAIndex(fpa));
    }


    public static byte F_Get_FPA_index()
    {
        // Before any Set call, the stored -1 is cast to byte and comes back as 255.
        return (ThreadInfo.getInstance().GetFPAIndex());
    }

    public static void F_Enable_FPA_index(byte fpa)
    {
        ThreadInfo the_inst = ThreadInfo.getInstance();

        // Only a slot that has completed an open can be enabled or disabled; other slots are left
        // unchanged and no error is reported.
        if (the_inst.GetInit(fpa) == true)
        {
            the_inst.SetEnabled(fpa, true);
        }
    }


    public static void F_Disable_FPA_index(byte fpa)
    {
        ThreadInfo the_inst = ThreadInfo.getInstance();

        if (the_inst.GetInit(fpa) == true)
        {
            the_inst.SetEnabled(fpa, false);
        }
    }

    public static unsafe int F_LastStatus(byte fpa)
    {
        // Takes 1-based numbers from 1 to 64 and reads slot fpa - 1, so fpa 1 gives the result of
        // slot 0. Values of 0, or 65 and above, give FPA_INVALID_NO.
        if ((fpa > MAX_FPA_INDEX) || (fpa <= 0))
        {
            return FPA_INVALID_NO;
        }

        // The result pointer of the last call in the slot's mailbox is cast to int.
        return (int)ThreadInfo.getInstance().GetFuncData((fpa - 1)).result;
    }


    public static int F_GenericDLLVer()
    {
        if ((Module1.g_trace_mode == 1))
        {
            Module1.func_entry("F_GenericDLLVer");
        }
        return GenericDLL_VERSION;
    }


    public static void F_Trace_ON()
    {
        Module1.g_trace_mode = 1;
        // The mode is set before the start marker and cleared after the end marker, so both
        // markers are written while tracing is on.
        Module1.func_entry("=============== TRACE-ON =================");
    }


    public static void F_Trace_OFF()
    {
        Module1.func_entry("=============== TRACE-OFF =================");
        Module1.g_trace_mode = 0;
    }


    public static int F_Set_Timeout_Short(int new_short_timeout)
    {
        // Values are in seconds, since ThreadInfo compares them with TotalSeconds. Zero or
        // negative becomes 1, so -5 stores and returns 1, while 30 stores and returns 30.
        Module1.g_short_timeout = new_short_timeout;

        if ((new_short_timeout <= 0))
        {
            Module1.g_short_timeout = 1;
        }
        return Module1.g_short_timeout;
    }


    public static int F_Set_Timeout_Long(int new_long_timeout)
    {
        // Stored and clamped like the short timeout: zero or a negative value becomes 1.
        Module1.g_long_timeout = new_long_timeout;

        if ((new_long_timeout <= 0))
        {
            Module1.g_long_timeout = 1;
        }

        return Module1.g_long_timeout;
    }

    public static int F_Debug_Enable()
    {
        // Returns the new mode: 1 here and 0 in F_Debug_Disable.
        Module1.g_debug_mode = 1;

        return 1;
    }


    public static int F_Debug_Disable()
    {
        Module1.g_debug_mode = 0;

        return 0;
    }
}
}
