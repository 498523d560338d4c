using System;
using System.Runtime.InteropServices;

namespace ValnoLio.XP
{
    /// <summary>
    /// MIXERCONTROLA: the bounds and metrics unions are 6 DWORDs each, of which only lMinimum and
    /// lMaximum are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    internal struct Mixer
    {
        public int cbStruct;
        public int dwControlID;
        public int dwControlType;
        public int fdwControl;
        public int cMultipleItems;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szShortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szName;
        public int lMinimum;
        public int lMaximum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public int[] reserved;
    }

    /// <summary>
    /// MIXERLINEA. Target (type, device, manufacturer, product, driver version and the 32 byte
    /// product name) is not read, so it stays as its 48 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    internal struct MixerLine
    {
        public int cbStruct;
        public int dwDestination;
        public int dwSource;
        public int dwLineID;
        public int fdwLine;
        public IntPtr dwUser;
        public int dwComponentType;
        public int cChannels;
        public int cConnections;
        public int cControls;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szShortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] target;
    }

    /// <summary>
    /// MIXERLINECONTROLSA. dwControl is the union of dwControlID and dwControlType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LineControls
    {
        public int cbStruct;
        public int dwLineID;
        public int dwControl;
        public int cControls;
        public int cbmxctrl;
        public IntPtr pamxctrl;
    }

    /// <summary>
    /// MIXERCONTROLDETAILS. item is the union of cMultipleItems and hwndOwner.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MixerDetails
    {
        public int cbStruct;
        public int dwControlID;
        public int cChannels;
        public int item;
        public int cbDetails;
        public IntPtr paDetails;
    }

    /// <summary>
    /// MIXERCONTROLDETAILS_UNSIGNED.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct UnsignedMixerDetails
    {
        public int dwValue;
    }

    /// <summary>
    /// The mixer functions of winmm.dll. Each returns MMSYSERR_NOERROR (0) on success. The
    /// structures are byte packed, as mmsystem.h declares them.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("winmm.dll")]
        public static extern int mixerOpen(out int phmx, int uMxId, IntPtr dwCallback, int dwInstance, int fdwOpen);

        [DllImport("winmm.dll")]
        public static extern int mixerClose(int hmx);

        [DllImport("winmm.dll")]
        public static extern int mixerGetLineInfoA(int hmxobj, ref MixerLine pmxl, int fdwInfo);

        [DllImport("winmm.dll")]
        public static extern int mixerGetLineControlsA(int hmxobj, ref LineControls pmxlc, int fdwControls);

        [DllImport("winmm.dll")]
        public static extern int mixerGetControlDetailsA(int hmxobj, ref MixerDetails pmxcd, int fdwDetails);

        [DllImport("winmm.dll")]
        public static extern int mixerSetControlDetails(int hmxobj, ref MixerDetails pmxcd, int fdwDetails);
    }
}
