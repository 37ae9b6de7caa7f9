/*
 * Defines the fixed 2048-byte binary layout carried by the pipe. Writers fill it and turn it into
 * bytes with Marshal.StructureToPtr, and the fields follow one another in declaration order with
 * natural alignment. Every array must hold exactly its SizeConst elements when it is marshaled, so
 * writers allocate each one at that size first.
 */
using System.Runtime.InteropServices;

namespace BRILATIA
{
    // One status message of the hardware monitor, written into the pipe as one 2048-byte block.
    // Text is ASCII and NUL-padded; CoreCount says how many entries of CoreTemps and Frequencies
    // are used, and the bits 0-15 of HddMask which disks are present.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 2048)]
    public struct PIPE_TRANSMISSON_t
    {
        public int Version;
        public int AliveCounter;
        public int SettingsChanged;
        /// <summary>
        /// The single byte is followed by three padding bytes, so SkinSelect starts on a 4-byte
        /// boundary at offset 16.
        /// </summary>
        public byte LanguageId;
        public int SkinSelect;
        public int ConvertTempsToFahrenheit;

        public int ShowCpuCount;
        public int ShowGpuCount;
        public int ShowHddCount;
        public int ShowFreqCount;
        public int ShowFanCount;
        public int ShowCpuLoadCount;
        public int ShowRAMLoadCount;
        public int ShowCpuPowerCount;

        public int CpuCount;
        public int CoreCount;
        public int GpuMask;
        public int FanMask;
        public int HddMask;

        /// <summary>
        /// The eighteen ints and the byte end at offset 76, so four padding bytes put CpuLoad at
        /// offset 80 for 8-byte alignment.
        /// </summary>
        public double CpuLoad;
        public double RAMLoad;
        public double RAMLoadPercent;

        /// <summary>
        /// The six double arrays hold 94 values, which is 752 bytes, running from offset 104 to
        /// 856.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public double[] CoreTemps;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public double[] Frequencies;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public double[] GpuTemps;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public double[] FanSpeeds;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public double[] HddTemps;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public double[] CpuPower;

        /// <summary>
        /// With CharSet.Ansi each char is marshaled as one byte, so the eighteen text fields take
        /// 640 bytes and the laid-out fields end at offset 1496. The rest, up to the declared Size
        /// of 2048, is padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] CpuString0;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] CpuString1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort0;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort4;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort5;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort6;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort7;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort8;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort9;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort10;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort11;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort12;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort13;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort14;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] HddModelShort15;
    }
}
