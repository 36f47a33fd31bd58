using ExcelDna.Integration;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace YoctoRTDServer.Tests
{
    /// <summary>
    /// Runs the add-in's code as Excel reaches it, on a device file of its own. The stand-ins hold
    /// static state, so all tests share one collection and the RTD server is closed after each.
    /// </summary>
    [Collection("Excel")]
    public class AddInTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temporary
        /// file before the constructor fills it.
        /// </summary>
        readonly string _devices = Path.GetTempFileName();

        public AddInTests()
        {
            // The first line is skipped as a comment. The anbutton and colorled lines have "-" as
            // logical name, so they can be found only by hardware id or by "any".
            File.WriteAllLines(_devices, new[]
            {
                "# test modules",
                "sensor TMP01-11111.temperature roomTemp 21.5",
                "anbutton KNB01-22222.anButton1 - 512",
                "relay RLY01-33333.relay1 pump A",
                "colorled RGB01-44444.colorLed1 - #000000",
                "servo SRV01-55555.servo1 arm 0",
            });
            // YAPI reads this variable on every read of the file, so setting it here also undoes
            // the clearing done in SensorValueErrorsShowTheStatus.
            Environment.SetEnvironmentVariable("YAPI_DEVICES", _devices);
            // so that a refresh follows a change at once
            RtdManager.SetUpdateInterval(10);
        }

        public void Dispose()
        {
            // Closing comes first: it stops each host's refresh timer and disconnects its topics
            // while the device file still exists.
            XlCall.CloseRtdServers();
            File.Delete(_devices);
        }

        static int ThrottleInterval
        {
            // Application is typed as object, so it is cast to reach the RTD settings.
            get { return ((ExcelApplication)ExcelDnaUtil.Application).RTD.ThrottleInterval; }
        }

        /// <summary>
        /// Reads until the expected value comes, for at most five seconds, and returns the last read.
        /// </summary>
        static object WaitFor(object expected, Func<object> read)
        {
            // 500 tries 10 ms apart make the five seconds. The final read is returned so that a
            // failed assert shows the last value seen.
            for (int i = 0; i < 500 && !expected.Equals(read()); i++)
            {
                Thread.Sleep(10);
            }
            return read();
        }

        [Fact]
        public void AutoOpenSetsOneSecondAndShowsExceptionsAsText()
        {
            // AutoOpen is expected to set the throttle to one second and register a handler that
            // turns an exception into text.
            new AsyncTestAddIn().AutoOpen();

            Assert.Equal(1000, ThrottleInterval);
            string shown = (string)ExcelIntegration.HandleUnhandledException(new InvalidOperationException("boom"));
            Assert.StartsWith("!!! EXCEPTION: System.InvalidOperationException: boom", shown);
        }

        [Fact]
        public void RateCommandsSetThrottleInterval()
        {
            // The commands are expected to give 10, 30, 100 and 300 ms, and the reset gives 1000
            // ms.
            RtdManager.SetFastUpdateInterval();
            Assert.Equal(10, ThrottleInterval);
            RtdManager.SetMediumFastUpdateInterval();
            Assert.Equal(30, ThrottleInterval);
            RtdManager.SetMediumUpdateInterval();
            Assert.Equal(100, ThrottleInterval);
            RtdManager.SetMediumSlowUpdateInterval();
            Assert.Equal(300, ThrottleInterval);
            RtdManager.ResetUpdateInterval();
            Assert.Equal(1000, ThrottleInterval);
        }

        [Fact]
        public void ShowLogOpensWindowWithServerLines()
        {
            // A first RTD call starts the server so its lines are recorded. Show copies the lines
            // at the moment it is called.
            YoctoSensorFunctions.YSensorValue("roomTemp");

            RtdManager.ShowLog();

            Form window = null;
            // Show returns before its thread has built the form, so the open forms are polled for
            // up to five seconds.
            for (int i = 0; i < 500 && window == null; i++)
            {
                Thread.Sleep(10);
                window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Log");
            }
            Assert.NotNull(window);
            // The list box belongs to the window's thread, so its items are read through Invoke.
            object[] lines = (object[])window.Invoke((Func<object[]>)(() => ((ListBox)window.Controls[0]).Items.Cast<object>().ToArray()));
            // Closing the form ends Application.Run on the window's thread.
            window.Invoke((Action)window.Close);
            Assert.Contains("Starting RTD Server", lines);
            Assert.Contains("USB ready", lines);
        }

        [Fact]
        public void SensorValueFollowsTheModule()
        {
            Assert.Equal(21.5, YoctoSensorFunctions.YSensorValue("roomTemp"));

            // "21.5" appears only on the sensor line, so only that value changes.
            File.WriteAllText(_devices, File.ReadAllText(_devices).Replace("21.5", "23.25"));

            Assert.Equal(23.25, WaitFor(23.25, () => YoctoSensorFunctions.YSensorValue("roomTemp")));
        }

        [Fact]
        public void SensorValueOfAnalogButtonAndOfAny()
        {
            // The knob has no logical name, so it is found by hardware id. "any" gives the first
            // sensor's 21.5.
            Assert.Equal(512.0, YoctoSensorFunctions.YSensorValue("KNB01-22222.anButton1"));
            Assert.Equal(21.5, YoctoSensorFunctions.YSensorValue("any"));
        }

        [Fact]
        public void SensorValueErrorsShowTheStatus()
        {
            Assert.Equal("Sensor nowhere is not online, check USB cable", YoctoSensorFunctions.YSensorValue("nowhere"));

            // A running server returns the stored value for a topic it already has, so it is
            // closed before each new case to make the next call read the changed setup.
            XlCall.CloseRtdServers();
            File.WriteAllLines(_devices, new[] { "relay RLY01-33333.relay1 pump A" });
            Assert.Equal("No device found, check USB cable", YoctoSensorFunctions.YSensorValue("any"));

            XlCall.CloseRtdServers();
            // With no variable, reading the device file throws, and the cell is expected to show
            // that exception's message.
            Environment.SetEnvironmentVariable("YAPI_DEVICES", null);
            Assert.Equal("No device file: YAPI_DEVICES is not set", YoctoSensorFunctions.YSensorValue("roomTemp"));
        }

        [Fact]
        public void TimeStampAndLastMessage()
        {
            double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            // YTimeStamp is in seconds. The range allows one second of clock skew before and five
            // after.
            Assert.InRange((double)YoctoSensorFunctions.YTimeStamp(), now - 1, now + 5);

            YoctoSensorFunctions.YSensorValue("roomTemp");
            Assert.Equal("Current value: 21.5", YoctoSensorFunctions.YLastMessage());
        }

        [Fact]
        public void RelayStateSwitchesTheModule()
        {
            Assert.Equal("B", YoctoSensorFunctions.YRelayState("pump", "B"));
            Assert.Contains("RLY01-33333.relay1 pump B", File.ReadAllText(_devices));
            // A missing new state reads the relay back. A number is also accepted, and 0 gives
            // "A".
            Assert.Equal("B", YoctoSensorFunctions.YRelayState("any", ExcelMissing.Value));
            Assert.Equal("A", YoctoSensorFunctions.YRelayState("RLY01-33333.relay1", 0.0));

            Assert.Equal("invalid new state", YoctoSensorFunctions.YRelayState("pump", "C"));
        }

        [Fact]
        public void ColorLedTakesHexTextOrThreeNumbers()
        {
            Assert.Equal("#FF8000", YoctoSensorFunctions.YColorLedRGB("any", "#FF8000", ExcelMissing.Value, ExcelMissing.Value));
            Assert.Contains("RGB01-44444.colorLed1 - #FF8000", File.ReadAllText(_devices));
            // 0, 128 and 255 make the bytes 00, 80 and FF, which gives #0080FF.
            Assert.Equal("#0080FF", YoctoSensorFunctions.YColorLedRGB("RGB01-44444.colorLed1", 0.0, 128.0, 255.0));
            Assert.Equal("#0080FF", YoctoSensorFunctions.YColorLedRGB("any", ExcelMissing.Value, ExcelMissing.Value, ExcelMissing.Value));

            // A three-digit hex text and a triple with one number missing are both rejected.
            Assert.Equal("invalid new RGB color", YoctoSensorFunctions.YColorLedRGB("any", "#F80", ExcelMissing.Value, ExcelMissing.Value));
            Assert.Equal("invalid new RGB color", YoctoSensorFunctions.YColorLedRGB("any", 255.0, 128.0, ExcelMissing.Value));
        }

        [Fact]
        public void ServoPositionMovesTheModule()
        {
            // The position comes in as a double, as Excel passes numbers, and comes back as the
            // integer 500.
            Assert.Equal(500, YoctoSensorFunctions.YServoPosition("arm", 500.0));
            Assert.Contains("SRV01-55555.servo1 arm 500", File.ReadAllText(_devices));
            Assert.Equal(500, YoctoSensorFunctions.YServoPosition("any", ExcelMissing.Value));

            Assert.Equal("invalid new position", YoctoSensorFunctions.YServoPosition("arm", "left"));
        }

        /// <summary>
        /// Refreshes are driven by the test loop below, so notifications from the server are
        /// dropped.
        /// </summary>
        class NotifyIgnored : ExcelDna.Integration.Rtd.IRTDUpdateEvent
        {
            public void UpdateNotify()
            {
            }
        }

        /// <summary>
        /// Excel refreshes on its own thread while the server's timer thread takes new values and
        /// logs modules that come and go: no refresh may fail on that.
        /// </summary>
        [Fact]
        public void RefreshDataWhileModulesComeAndGo()
        {
            // The server is used directly, not through XlCall, so RefreshData runs on this thread
            // while the server's own thread reads the file.
            SensorServer server = new SensorServer();
            server.ServerStart(new NotifyIgnored());
            bool getNewValues = true;
            Array strings = new[] { "NOW", "roomTemp" };
            server.ConnectData(0, ref strings, ref getNewValues);
            strings = new[] { "NOW", "lastmessage" };
            server.ConnectData(1, ref strings, ref getNewValues);
            bool stop = false;
            Thread modules = new Thread(() =>
            {
                for (int i = 0; !stop; i++)
                {
                    try
                    {
                        // the sensor's value changes and the relay's module is plugged or unplugged
                        File.WriteAllLines(_devices, new[] { "sensor TMP01-11111.temperature roomTemp " + i, i % 2 == 0 ? "relay RLY01-33333.relay1 pump A" : "" });
                    }
                    catch (IOException)
                    {
                        // the API is reading the file
                    }
                    Thread.Sleep(3);
                }
            });
            modules.Start();
            try
            {
                int count = 0;
                // RefreshData is called in a tight loop for one second. The test passes if no call
                // throws.
                for (DateTime end = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < end;)
                {
                    server.RefreshData(ref count);
                }
            }
            finally
            {
                // The writer is stopped and joined before the server terminates and before Dispose
                // deletes the file.
                stop = true;
                modules.Join();
                server.ServerTerminate();
            }
        }

        [Fact]
        public void ActuatorsNotPluggedInAreNotConnected()
        {
            // Only a sensor is left, so each actuator function is expected to answer "not
            // connected", even when looked up by "any" or by a sensor's name.
            File.WriteAllLines(_devices, new[] { "sensor TMP01-11111.temperature roomTemp 21.5" });

            Assert.Equal("not connected", YoctoSensorFunctions.YRelayState("roomTemp", "A"));
            Assert.Equal("not connected", YoctoSensorFunctions.YColorLedRGB("any", "#FF8000", ExcelMissing.Value, ExcelMissing.Value));
            Assert.Equal("not connected", YoctoSensorFunctions.YServoPosition("arm", 0.0));
        }
    }
}
