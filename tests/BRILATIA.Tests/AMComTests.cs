/*
 * Drives one shared AMCom through its named pipe the way a monitor would. Each test builds a zero
 * message with a fresh AliveCounter, writes it as 2048 bytes, waits until GetAliveCounter shows
 * that counter, and then checks the getters. The fixture calls Initialize once for the whole
 * class. The orderer puts TerminateThreads last, because that test stops the serving the other
 * tests rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace BRILATIA.Tests
{
    // AMCom can be initialized once until TerminateThreads, so all tests share one; TerminateThreads runs last.
    public class AMComFixture
    {
        public readonly AMCom AMCom = new AMCom();
        public readonly bool Initialized;

        public AMComFixture()
        {
            Initialized = AMCom.Initialize();
        }
    }

    public class TerminateThreadsLast : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // OrderBy on a bool sorts false before true, so only methods whose names start with
            // TerminateThreads move to the end. The sort is stable, so the other tests keep their
            // order.
            return testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("TerminateThreads"));
        }
    }

    /// <summary>
    /// The orderer is found by these type and assembly name strings, so renaming either one
    /// silently drops the ordering.
    /// </summary>
    [TestCaseOrderer("BRILATIA.Tests.TerminateThreadsLast", "BRILATIA.Tests")]
    public class AMComTests : IClassFixture<AMComFixture>
    {
        /// <summary>
        /// Each NewMessage raises this counter, so every message carries an AliveCounter that Send
        /// can wait for. Starting at 100 keeps those counters apart from the 3 that a short message
        /// reads as.
        /// </summary>
        private static int aliveCounter = 100;
        private readonly AMCom amcom;
        private readonly AMComFixture fixture;

        public AMComTests(AMComFixture fixture)
        {
            this.fixture = fixture;
            amcom = fixture.AMCom;
        }

        private static PIPE_TRANSMISSON_t NewMessage()
        {
            // The struct is boxed because FieldInfo.SetValue on a struct variable would change
            // only a copy; setting fields on the box changes the message that is returned.
            object message = new PIPE_TRANSMISSON_t { AliveCounter = ++aliveCounter };
            foreach (FieldInfo field in typeof(PIPE_TRANSMISSON_t).GetFields().Where(f => f.FieldType.IsArray))
            {
                // Sizes each array to its SizeConst, because a ByValArray of any other length
                // makes StructureToPtr throw.
                field.SetValue(message, Array.CreateInstance(field.FieldType.GetElementType(), field.GetCustomAttribute<MarshalAsAttribute>().SizeConst));
            }
            return (PIPE_TRANSMISSON_t)message;
        }

        private static NamedPipeClientStream Connect()
        {
            NamedPipeClientStream client = new NamedPipeClientStream(".", "AMComPipe");
            // Throws TimeoutException when nothing is accepting connections within 5000 ms. The
            // TerminateThreads test relies on this.
            client.Connect(5000);
            return client;
        }

        private static void Write(NamedPipeClientStream client, PIPE_TRANSMISSON_t message)
        {
            // 2048 is the declared Size of PIPE_TRANSMISSON_t, so each write is one whole block.
            // The buffer is new and zeroed, which is why StructureToPtr is told there is nothing
            // old to free.
            byte[] bytes = new byte[2048];
            GCHandle pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(message, pinned.AddrOfPinnedObject(), false);
            pinned.Free();
            client.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Checks the condition before timing out and then polls every 20 ms. It returns false only
        /// once the condition is still unmet after the time limit.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) { return false; }
                Thread.Sleep(20);
            }
            return true;
        }

        private void Send(PIPE_TRANSMISSON_t message, NamedPipeClientStream client = null)
        {
            // With no client given, this opens its own connection and disposes it afterwards. A
            // caller's connection is used and left open, and a null in using is simply not
            // disposed.
            using (NamedPipeClientStream own = client == null ? Connect() : null)
            {
                Write(client ?? own, message);
                // Waiting for the AliveCounter is how the test knows AMCom has taken in this
                // message, so the getters checked afterwards read this message and not an earlier
                // one.
                Assert.True(WaitFor(() => amcom.GetAliveCounter() == message.AliveCounter), "AMCom did not show the message");
            }
        }

        [Fact]
        public void Initialize_TrueOnlyTheFirstTime()
        {
            Assert.True(fixture.Initialized);
            // A second instance fails to initialize while the fixture's instance is still running,
            // so the initialized state is not per instance.
            Assert.False(new AMCom().Initialize());
        }

        [Fact]
        public void FullMessage_GivesItsReadings()
        {
            PIPE_TRANSMISSON_t message = NewMessage();
            message.Version = 7;
            message.SettingsChanged = 4;
            message.CpuCount = 1;
            // CoreCount 3 limits the readings to the first three entries. CPU min/max is 42/61
            // from {50, 42, 61}, and frequency min/max is 800/4100, so the 99 and 9999 in the
            // fourth entries must not appear.
            message.CoreCount = 3;
            message.CoreTemps[0] = 50; message.CoreTemps[1] = 42; message.CoreTemps[2] = 61; message.CoreTemps[3] = 99;
            message.Frequencies[0] = 3600; message.Frequencies[1] = 800; message.Frequencies[2] = 4100; message.Frequencies[3] = 9999;
            // GpuMask 5 sets bits 0 and 2, yet GpuTemp3 is expected to read 77, so the GPU getters
            // do not filter by this mask.
            message.GpuMask = 5;
            message.GpuTemps = new double[] { 55, 0, 66, 77 };
            message.FanMask = 3;
            // FanMask 3 covers only fans 0 and 1, but fan 5 reads 1200, so the fan getters ignore
            // the mask; indexes 6 and -1 read 0.
            message.FanSpeeds[5] = 1200;
            // 0x8001 sets bits 0 and 15, so HddTemp(1) reads 0 even though HddTemps[1] is 36, and
            // index 16 reads 0 as out of range.
            message.HddMask = 0x8001;
            message.HddTemps[0] = 35; message.HddTemps[1] = 36; message.HddTemps[15] = 40;
            "SSD 1".ToCharArray().CopyTo(message.HddModelShort0, 0);
            "HDD 16".ToCharArray().CopyTo(message.HddModelShort15, 0);
            message.CpuLoad = 12.5;
            message.CpuPower[0] = 65.5;
            message.RAMLoad = 8.25;
            message.RAMLoadPercent = 51.5;
            "Test CPU".ToCharArray().CopyTo(message.CpuString0, 0);
            "A CPU of 16 char".ToCharArray().CopyTo(message.CpuString1, 0);
            message.SkinSelect = 2;
            message.LanguageId = 9;
            Send(message);

            Assert.Equal(new[] { 42, 61 }, new[] { amcom.GetCpuMin(), amcom.GetCpuMax() });
            Assert.Equal(new[] { 800, 4100 }, new[] { amcom.GetFreqMin(), amcom.GetFreqMax() });
            Assert.Equal(new[] { 55, 0, 66, 77 }, new[] { amcom.GetGpuTemp0(), amcom.GetGpuTemp1(), amcom.GetGpuTemp2(), amcom.GetGpuTemp3() });
            Assert.Equal(new[] { 1200, 0, 0 }, new[] { amcom.GetFanSpeed(5), amcom.GetFanSpeed(6), amcom.GetFanSpeed(-1) });
            Assert.Equal(new[] { 35, 0, 40, 0 }, new[] { amcom.GetHddTemp(0), amcom.GetHddTemp(1), amcom.GetHddTemp(15), amcom.GetHddTemp(16) });
            Assert.Equal(new[] { "SSD 1", "HDD 16", "", "" }, new[] { amcom.GetHddModel(0), amcom.GetHddModel(15), amcom.GetHddModel(1), amcom.GetHddModel(16) });
            Assert.Equal(new[] { 12.5, 65.5, 8.25, 51.5 }, new[] { amcom.GetCpuLoad(), amcom.GetCpuPower(), amcom.GetRamLoad(), amcom.GetRamLoadPercent() });
            Assert.Equal("Test CPU", amcom.GetCpuString0());
            Assert.Equal("A CPU of 16 char", amcom.GetCpuString1());
            Assert.Equal(1, amcom.UseSmallFonts());
            // GetSettingsCounter returns SettingsChanged and GetSkin returns SkinSelect.
            Assert.Equal(new[] { 5, 3, 0x8001, 3, 7, message.AliveCounter, 4, 2, 9 }, new[] { amcom.GetGpuMask(), amcom.GetFanMask(), amcom.GetHddMask(), amcom.GetCoreCount(), amcom.GetVersion(), amcom.GetAliveCounter(), amcom.GetSettingsCounter(), amcom.GetSkin(), amcom.GetLanguageId() });
            Assert.Equal("°C", amcom.GetTemperatureUnit());

            message = NewMessage();
            "Short CPU".ToCharArray().CopyTo(message.CpuString0, 0);
            // This message leaves everything else zero, so with CoreCount 0 the frequency min and
            // max read 0, and UseSmallFonts reads 0 as well.
            Send(message);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { amcom.GetFreqMin(), amcom.GetFreqMax(), amcom.UseSmallFonts() });
        }

        [Fact]
        public void FahrenheitFlag_ConvertsTemperatures()
        {
            PIPE_TRANSMISSON_t message = NewMessage();
            message.ConvertTempsToFahrenheit = 1;
            message.CoreCount = 2;
            message.CoreTemps[0] = 20; message.CoreTemps[1] = 100;
            message.GpuTemps[3] = 50;
            message.HddMask = 4;
            message.HddTemps[2] = 30;
            Send(message);

            // Each reading is C × 9 / 5 + 32: 20 gives 68, 100 gives 212, 50 gives 122, and 30
            // gives 86. HddMask 4 sets bit 2, which lets HddTemp(2) through.
            Assert.Equal(new[] { 68, 212, 122, 86 }, new[] { amcom.GetCpuMin(), amcom.GetCpuMax(), amcom.GetGpuTemp3(), amcom.GetHddTemp(2) });
            Assert.Equal("°F", amcom.GetTemperatureUnit());
        }

        [Fact]
        public void GetLineCount_SumsTheShowCountsAtLeastThree()
        {
            PIPE_TRANSMISSON_t message = NewMessage();
            message.ShowCpuCount = 1; message.ShowGpuCount = 1; message.ShowHddCount = 1; message.ShowFreqCount = 1;
            message.ShowFanCount = 1; message.ShowCpuLoadCount = 1; message.ShowRAMLoadCount = 1; message.ShowCpuPowerCount = 2;
            // The show counts sum to 1 + 1 + 1 + 1 + 1 + 1 + 1 + 2 = 9.
            Send(message);
            Assert.Equal(9, amcom.GetLineCount());

            message = NewMessage();
            message.ShowCpuCount = 1;
            Send(message);
            // A sum of 1 is raised to the minimum of 3.
            Assert.Equal(3, amcom.GetLineCount());
        }

        [Fact]
        public void SeveralClients_AreServed()
        {
            using (NamedPipeClientStream first = Connect())
            {
                Send(NewMessage(), first);
                // A second connection is served while the first is still open, and the first can
                // then send again, so AMCom reads several messages from one connection.
                Send(NewMessage());
                Send(NewMessage(), first);
            }
            Send(NewMessage());
        }

        [Fact]
        public void ShortMessage_ReadsAsDefaultAndServingGoesOn()
        {
            PIPE_TRANSMISSON_t message = NewMessage();
            message.Version = 5;
            message.LanguageId = 7;
            message.GpuTemps = new double[] { 60, 61, 62, 63 };
            Send(message);

            using (NamedPipeClientStream client = Connect())
            {
                // Ten bytes are less than one block. AMCom then shows Version 1 and AliveCounter 3
                // with zero GPU temperatures and language, rather than keeping the earlier
                // message's values.
                client.Write(new byte[10], 0, 10);
                Assert.True(WaitFor(() => amcom.GetVersion() == 1 && amcom.GetAliveCounter() == 3));
                Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new[] { amcom.GetGpuTemp0(), amcom.GetGpuTemp1(), amcom.GetGpuTemp2(), amcom.GetGpuTemp3(), amcom.GetLanguageId() });
                // The same connection must still be read after the short block, and a new
                // connection is served afterwards.
                Send(NewMessage(), client);
            }
            Send(NewMessage());
        }

        [Fact]
        public void TerminateThreads_StopsServingNewClients()
        {
            // Sends one message first so that the counter to compare against is known.
            Send(NewMessage());
            int before = amcom.GetAliveCounter();
            amcom.TerminateThreads();

            PIPE_TRANSMISSON_t message = NewMessage();
            // After TerminateThreads the connect may time out or succeed. Either way, the counter
            // must stay unchanged for 2000 ms.
            try
            {
                using (NamedPipeClientStream client = Connect()) { Write(client, message); }
            }
            catch (TimeoutException)
            {
            }
            Assert.False(WaitFor(() => amcom.GetAliveCounter() != before, 2000));
        }
    }
}
