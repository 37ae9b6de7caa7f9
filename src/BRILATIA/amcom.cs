using PipeServer;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.InteropServices;

namespace BRILATIA
{
    // ReSharper disable once InconsistentNaming
    [ComVisible(true)]
    [ProgId("BRILATIA.AMCom")]
    [Guid("35576a11-b30d-4ac1-b02d-d3d686247eb5")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AMCom
    {
        private static bool m_bIsLoaded;
        private static int m_LineCount;
        private Server m_PipeServer;

        private static int m_CpuCount;
        private static int m_CoreCount;
        private static int m_GpuMask;
        private static int m_TemperatureCpuMin;
        private static int m_TemperatureCpuMax;
        private static int m_FrequencyMin;
        private static int m_FrequencyMax;
        private static int m_TemperatureGpu0;
        private static int m_TemperatureGpu1;
        private static int m_TemperatureGpu2;
        private static int m_TemperatureGpu3;
        private static byte m_LanguageId;
        private static PIPE_TRANSMISSON_t m_LastMessage;

        private int CelToFah(double Celsius)
        {
            return Convert.ToInt32(1.8 * Celsius + 32.0);
        }

        private static int BoundedCount(int count, Array values)
        {
            if (values == null) { return 0; }
            return Math.Min(count, values.Length);
        }

        private void MessageReceivedHandler(Server.Client client, ref PIPE_TRANSMISSON_t message)
        {
            m_LastMessage = message;
            m_CpuCount = message.CpuCount;
            m_CoreCount = message.CoreCount;
            m_GpuMask = message.GpuMask;

            double min = 99999;
            double max = 0;
            int tempCount = BoundedCount(message.CoreCount, message.CoreTemps);
            for (int i = 0; i < tempCount; i++)
            {
                if (message.CoreTemps[i] < min)
                {
                    min = message.CoreTemps[i];
                }

                if (message.CoreTemps[i] > max)
                {
                    max = message.CoreTemps[i];
                }
            }

            if (min > 99998) { min = 0; }
            m_TemperatureCpuMin = Convert.ToInt32(min);
            m_TemperatureCpuMax = Convert.ToInt32(max);

            min = 99999;
            max = 0;
            int freqCount = BoundedCount(message.CoreCount, message.Frequencies);
            for (int i = 0; i < freqCount; i++)
            {
                if (message.Frequencies[i] < min)
                {
                    min = message.Frequencies[i];
                }

                if (message.Frequencies[i] > max)
                {
                    max = message.Frequencies[i];
                }
            }

            if (min > 99998) { min = 0; }
            if (max < 1) { max = 0; }

            m_FrequencyMin = Convert.ToInt32(min);
            m_FrequencyMax = Convert.ToInt32(max);

            if (BoundedCount(4, message.GpuTemps) < 4) { message.GpuTemps = new double[4]; }
            m_TemperatureGpu0 = Convert.ToInt32(message.GpuTemps[0]);
            m_TemperatureGpu1 = Convert.ToInt32(message.GpuTemps[1]);
            m_TemperatureGpu2 = Convert.ToInt32(message.GpuTemps[2]);
            m_TemperatureGpu3 = Convert.ToInt32(message.GpuTemps[3]);

            m_LanguageId = message.LanguageId;

            m_LineCount = message.ShowCpuCount + message.ShowFanCount + message.ShowFreqCount + message.ShowGpuCount + message.ShowHddCount + message.ShowCpuLoadCount + message.ShowRAMLoadCount + message.ShowCpuPowerCount;
        }

        public bool Initialize()
        {
            if (m_bIsLoaded) { return false; }
            m_bIsLoaded = true;

            m_PipeServer = new Server();
            m_PipeServer.PipeName = "\\\\.\\pipe\\AMComPipe";
            m_PipeServer.MessageReceived += MessageReceivedHandler;
            m_PipeServer.Start();

            return true;
        }

        public int GetCoreCount()
        {
            return m_CoreCount;
        }

        public int GetGpuMask()
        {
            return m_GpuMask;
        }

        public int GetGpuTemp0()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureGpu0); }
            return m_TemperatureGpu0;
        }

        public int GetGpuTemp1()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureGpu1); }
            return m_TemperatureGpu1;
        }

        public int GetGpuTemp2()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureGpu2); }
            return m_TemperatureGpu2;
        }

        public int GetGpuTemp3()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureGpu3); }
            return m_TemperatureGpu3;
        }

        public int GetCpuMin()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureCpuMin); }
            return m_TemperatureCpuMin;
        }

        public int GetCpuMax()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_TemperatureCpuMax); }
            return m_TemperatureCpuMax;
        }

        public int GetFreqMin()
        {
            return m_FrequencyMin;
        }

        public int GetFreqMax()
        {
            return m_FrequencyMax;
        }

        public int GetAliveCounter()
        {
            return m_LastMessage.AliveCounter;
        }

        public int GetSettingsCounter()
        {
            return m_LastMessage.SettingsChanged;
        }

        public int GetFanSpeed( /* IN */ int Fan)
        {
            if (Fan < 0 || Fan > 5)
            {
                return 0;
            }

            return Convert.ToInt32(m_LastMessage.FanSpeeds[Fan]);
        }

        public int GetHddTemp( /* IN */ int Hdd)
        {
            if (Hdd < 0 || Hdd > 15 || ((m_LastMessage.HddMask >> Hdd) & 1) == 0) { return 0; }

            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return CelToFah(m_LastMessage.HddTemps[Hdd]); }
            return Convert.ToInt32(m_LastMessage.HddTemps[Hdd]);
        }

        public string GetHddModel( /* IN */ int Hdd)
        {
            int i = 0;
            switch (Hdd)
            {
                case 0:
                {
                    string s = new string(m_LastMessage.HddModelShort0);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort0, 0, i);

                case 1:
                {
                    string s = new string(m_LastMessage.HddModelShort1);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort1, 0, i);

                case 2:
                {
                    string s = new string(m_LastMessage.HddModelShort2);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort2, 0, i);

                case 3:
                {
                    string s = new string(m_LastMessage.HddModelShort3);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort3, 0, i);

                case 4:
                {
                    string s = new string(m_LastMessage.HddModelShort4);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort4, 0, i);

                case 5:
                {
                    string s = new string(m_LastMessage.HddModelShort5);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort5, 0, i);

                case 6:
                {
                    string s = new string(m_LastMessage.HddModelShort6);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort6, 0, i);

                case 7:
                {
                    string s = new string(m_LastMessage.HddModelShort7);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort7, 0, i);

                case 8:
                {
                    string s = new string(m_LastMessage.HddModelShort8);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort8, 0, i);

                case 9:
                {
                    string s = new string(m_LastMessage.HddModelShort9);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort9, 0, i);

                case 10:
                {
                    string s = new string(m_LastMessage.HddModelShort10);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort10, 0, i);

                case 11:
                {
                    string s = new string(m_LastMessage.HddModelShort11);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort11, 0, i);

                case 12:
                {
                    string s = new string(m_LastMessage.HddModelShort12);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort12, 0, i);

                case 13:
                {
                    string s = new string(m_LastMessage.HddModelShort13);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort13, 0, i);

                case 14:
                {
                    string s = new string(m_LastMessage.HddModelShort14);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort14, 0, i);

                case 15:
                {
                    string s = new string(m_LastMessage.HddModelShort15);
                    foreach (char c in s)
                    {
                        if (c != '\0') { i++; }
                    }
                }
                    return new string(m_LastMessage.HddModelShort15, 0, i);

                default:
                    return "";
            }
        }

        public double GetCpuLoad()
        {
            return m_LastMessage.CpuLoad;
        }

        public double GetCpuPower()
        {
            return m_LastMessage.CpuPower[0];
        }

        public double GetRamLoad()
        {
            return m_LastMessage.RAMLoad;
        }

        public double GetRamLoadPercent()
        {
            return m_LastMessage.RAMLoadPercent;
        }

        public string GetTemperatureUnit()
        {
            if (m_LastMessage.ConvertTempsToFahrenheit != 0) { return "°F"; }
            return "°C";
        }

        public string GetCpuString0()
        {
            return new string(m_LastMessage.CpuString0).TrimEnd('\0');
        }

        public string GetCpuString1()
        {
            return new string(m_LastMessage.CpuString1).TrimEnd('\0');
        }

        public int GetLineCount()
        {
            if (m_LineCount < 3) { return 3; }
            return m_LineCount;
        }

        public int GetHddMask()
        {
            return m_LastMessage.HddMask;
        }

        public int GetFanMask()
        {
            return m_LastMessage.FanMask;
        }

        public int GetVersion()
        {
            return m_LastMessage.Version;
        }

        public int ShowCpuCount()
        {
            return m_LastMessage.ShowCpuCount;
        }

        public int ShowGpuCount()
        {
            return m_LastMessage.ShowGpuCount;
        }
        public int ShowHddCount()
        {
            return m_LastMessage.ShowHddCount;
        }
        public int ShowFreqCount()
        {
            return m_LastMessage.ShowFreqCount;
        }
        public int ShowFanCount()
        {
            return m_LastMessage.ShowFanCount;
        }
        public int ShowCPULoadCount()
        {
            return m_LastMessage.ShowCpuLoadCount;
        }
        public int ShowRAMLoadCount()
        {
            return m_LastMessage.ShowRAMLoadCount;
        }
        public int ShowCPUPowerCount()
        {
            return m_LastMessage.ShowCpuPowerCount;
        }
        public int GetLanguageId()
        {
            return m_LanguageId;
        }

        public int GetSkin()
        {
            return m_LastMessage.SkinSelect;
        }

        public int UseSmallFonts()
        {
            try
            {
                int i0 = 0;
                int i1 = 0;
                string s0 = new string(m_LastMessage.CpuString0);
                string s1 = new string(m_LastMessage.CpuString1);
                foreach (char c in s0)
                {
                    if (c != '\0') { i0++; }
                }
                foreach (char c in s1)
                {
                    if (c != '\0') { i1++; }
                }
                if (i0 > 15 || i1 > 15) return 1;
            }
            catch (Exception)
            {
                return 0;
            }
            return 0;
        }

        public void TerminateThreads()
        {
            if (m_PipeServer != null)
            {
                m_PipeServer.Stop();
                m_PipeServer = null;
                m_bIsLoaded = false;
            }
        }
    }
}

namespace BRILATIA.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new ResourceManager("BRILATIA.Properties.Resources", typeof (Resources).Assembly);
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
    }
}
