/*
 * Tests the capture plug-in against the OPOSPINPad class, whose keypad is Console.In and whose
 * display is Console.Out. The plug-in's delegates fill two blocking queues. Until and NextPin take
 * from those queues with ten-second limits, so a test fails rather than hangs when a report is
 * missing. Started sets the keypad text, then initializes and starts the plug-in. The tests check
 * the descriptive strings, property metadata, parameter assignment, PIN blocks, error statuses,
 * recovery and logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DCCI.Device.Plugin.PinPad.IngenicoPinPad;
using Calbevex.BELVIZA.Utilities.Ingenico;
using Xunit;

// The PIN pad stand-in's keypad is the process's standard input.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IngenicoPinPad.Tests
{
    public class PluginTests
    {
        const string Pan = "4000001234567899";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh plug-in and
        /// empty queues.
        /// </summary>
        readonly IngenicoPinPadCapture plugin = new IngenicoPinPadCapture();
        readonly BlockingCollection<Status> statuses = new BlockingCollection<Status>();
        readonly BlockingCollection<Result> results = new BlockingCollection<Result>();

        public PluginTests()
        {
            // The delegates put every report, in order, into these queues, which the helpers below
            // take from.
            plugin.StatusDelegate = statuses.Add;
            plugin.CapturedResultDelegate = results.Add;
        }

        /// <summary>Takes the statuses reported until the one that ends the call, at most 10 s each.</summary>
        List<Status> Until(Status.States end)
        {
            List<Status> seen = new List<Status>();
            Status status;
            // Reports taken before the awaited one are consumed, so a later call starts after
            // them.
            while (statuses.TryTake(out status, 10000))
            {
                seen.Add(status);
                if (status.State == end) return seen;
            }
            // The message lists what did arrive, to show where the sequence went another way.
            throw new TimeoutException(string.Join(", ", seen.Select(s => s.State + " " + s.Message)));
        }

        /// <summary>The next captured result; it is delivered after ExtensionCaptured.</summary>
        PinCaptureResponse NextPin()
        {
            Result result;
            Assert.True(results.TryTake(out result, 10000));
            Assert.Equal(Result.DataTypes.Captured_Pin, result.TypeElement);
            return (PinCaptureResponse)result.DataElement;
        }

        static Status.States[] States(List<Status> seen) => seen.Select(s => s.State).ToArray();

        void Started(string keypad, params KeyValuePair<string, object>[] parameters)
        {
            // OPOSPINPad reads one line of this text per entry; an empty string ends input at
            // once.
            Console.SetIn(new StringReader(keypad));
            plugin.Initialize(parameters.ToDictionary(p => p.Key, p => p.Value));
            plugin.Start();
            // Consumes all statuses up to ExtensionStarted, so the test body sees only what
            // follows.
            Until(Status.States.ExtensionStarted);
        }

        static KeyValuePair<string, object> Param(string name, object value) => new KeyValuePair<string, object>(name, value);

        [Fact]
        public void DescribesItselfFromTheStrings()
        {
            Assert.Equal("Ingenico VPP800", plugin.Name);
            Assert.StartsWith("This Plug-in provides connectivity", plugin.Description);
            Assert.Equal(DevType.PinPad, plugin.DeviceType);
            Assert.Equal("iPP320", plugin.DeviceVersion);
            Assert.Equal("Ingenico PinPad Capture 1.0", plugin.PluginVersion);
            Assert.Equal("Please enter a pin and press Enter to accept.", plugin.InstructionText);
            Assert.Empty(plugin.GetConnectedDeviceList());
        }

        [Fact]
        public void PropertyGridReadsLocalizedOptions()
        {
            PropertyDescriptor keyIndex = TypeDescriptor.GetProperties(plugin)["KeyIndex"];
            Assert.Equal("Pin Pad Key Index", keyIndex.DisplayName);
            Assert.Equal("Options", keyIndex.Category);
            Assert.Equal("Associated DUKPT Key Index. (Property: int KeyIndex)", keyIndex.Description);
        }

        [Fact]
        public void InitializeAndCalibrateAssignParameters()
        {
            plugin.Initialize(new Dictionary<string, object> { { "CaptureTimeout", 15000 }, { "DeviceModel", "iPP350" } });
            // Initialize reports exactly Initialized and then ExtensionReady, and the int and the
            // string land on their properties.
            Assert.Equal(new[] { Status.States.Initialized, Status.States.ExtensionReady }, States(Until(Status.States.ExtensionReady)));
            Assert.Equal(15000, plugin.CaptureTimeout);
            Assert.Equal("iPP350", plugin.DeviceModel);

            // Calibrate assigns parameters the same way; no status is awaited for it.
            plugin.Calibrate(new Dictionary<string, object> { { "KeyIndex", 7 } });
            Assert.Equal(7, plugin.KeyIndex);
        }

        [Fact]
        public void ParameterOfWrongTypeEndsInException()
        {
            // An int given for the string property DeviceModel comes back as an exception status
            // naming the type, not as an exception thrown to the caller.
            plugin.Initialize(new Dictionary<string, object> { { "DeviceModel", 320 } });
            Status error = Until(Status.States.ExtensionException).Last();
            Assert.Contains("System.Int32", error.Message);
        }

        [Fact]
        public void StartCaptureAndRepeatCapture()
        {
            // KeyIndex 5 becomes BeginEFTTransaction's transaction host, which OPOSPINPad writes
            // into AdditionalSecurityInformation.
            Started("1234\n987654\n", Param("PrimaryAccountNumber", Pan), Param("KeyIndex", 5));
            plugin.Capture(null);
            Assert.Equal(new[] { Status.States.ExtensionCapturing, Status.States.ExtensionCaptured }, States(Until(Status.States.ExtensionCaptured)));
            // The second capture runs before any result is read; the results queue up in order.
            plugin.Capture(null);
            Until(Status.States.ExtensionCaptured);

            PinCaptureResponse first = NextPin();
            // The PAN without its check digit is 400000123456789, and its last twelve digits are
            // 000123456789. The PIN field 041234FFFFFFFFFF XOR 0000000123456789 gives
            // 041234FEDCBA9876.
            Assert.Equal("041234FEDCBA9876", first.EncryptedPIN);
            // Fourteen hex digits of key index 5, followed by the entry counter.
            Assert.StartsWith("00000000000005", first.AdditionalSecurityInformation);
            // PIN 987654: 06987654FFFFFFFF XOR 0000000123456789 gives 06987655DCBA9876.
            Assert.Equal("06987655DCBA9876", NextPin().EncryptedPIN);
        }

        [Fact]
        public void UnknownDeviceModelIsNotFound()
        {
            plugin.Initialize(new Dictionary<string, object> { { "DeviceModel", "" } });
            plugin.Start();
            // The empty model fails only at Start, where opening the device gives the
            // PinPadNotFound text.
            Assert.Equal("Device was not found in POS CCO.", Until(Status.States.ExtensionException).Last().Message);
        }

        [Fact]
        public void KeypadInputWithoutPinEndsInException()
        {
            Started("");
            plugin.Capture(null);
            List<Status> seen = Until(Status.States.ExtensionException);
            Assert.Equal(new[] { Status.States.ExtensionCapturing, Status.States.ExtensionException }, States(seen));
            // The entry reads end of input, OPOSPINPad raises ErrorEvent with 111, and the
            // wrapper's EnablePINEntry check throws. No result follows.
            Assert.Contains("EnablePINEntry", seen.Last().Message);
            Assert.Equal(0, results.Count);
        }

        [Fact]
        public void WrongStateIsReportedAndStopStartCaptureRecover()
        {
            Console.SetIn(new StringReader("1234\n"));
            plugin.Initialize(new Dictionary<string, object> { { "PrimaryAccountNumber", Pan } });
            plugin.Capture(null);
            // Capture before Start is refused with "Invalid State" and reads no keypad line, so
            // "1234" is still there for the capture after recovery.
            Assert.Equal("Invalid State", Until(Status.States.ExtensionException).Last().Message);

            plugin.Stop();
            // Stop is accepted from the ready state after the refused capture.
            Assert.Equal(new[] { Status.States.ExtensionStopping, Status.States.ExtensionNotStarted }, States(Until(Status.States.ExtensionNotStarted)));
            plugin.Start();
            Until(Status.States.ExtensionStarted);
            plugin.Capture(null);
            Until(Status.States.ExtensionCaptured);
            Assert.Equal("041234FEDCBA9876", NextPin().EncryptedPIN);
        }

        [Fact]
        public void DisplayTextShowsTestTextOnThePad()
        {
            TextWriter console = Console.Out;
            StringWriter display = new StringWriter();
            // OPOSPINPad's display writes to Console.Out. It is captured here and restored in
            // finally so later tests print normally.
            Console.SetOut(display);
            try
            {
                plugin.Initialize(null);
                plugin.DisplayText();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("This is test from plugin...", display.ToString());
            // Skip(2) drops Initialized and ExtensionReady from Initialize; the statuses left show
            // that DisplayText itself starts the plug-in.
            Assert.Equal(new[] { Status.States.ExtensionStarting, Status.States.ExtensionStarted }, States(Until(Status.States.ExtensionStarted)).Skip(2).ToArray());
        }

        [Fact]
        public void StatusesReachHostOnceAfterReinitialization()
        {
            Started("");
            plugin.Stop();
            Until(Status.States.ExtensionNotStarted);
            plugin.Initialize(null);
            Assert.Equal(new[] { Status.States.Initialized, Status.States.ExtensionReady }, States(Until(Status.States.ExtensionReady)));
            // Nothing arrived beyond the two statuses, so reinitializing didn't make each report
            // reach the host twice.
            Assert.Empty(statuses);
        }

        [Fact]
        public void TerminateReportsNoStatus()
        {
            Started("");
            plugin.Terminate();
            plugin.DisplayText();
            // After Terminate, DisplayText reports no status.
            Assert.Empty(statuses);
        }

        [Fact]
        public void LoggingWritesCaptureStepsAndMissingResources()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Monitor", "IngenicoPinPadCapture.log");
            // Only text appended from here on is checked, so lines that earlier runs left in the
            // shared log can't satisfy the asserts.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            Started("1234\n", Param("LoggingEnabled", true));
            plugin.Capture(null);
            Until(Status.States.ExtensionCaptured);
            // SR is not public, so it is reached by reflection. Per the assert below, an unknown
            // key is logged as an error.
            typeof(IngenicoPinPadCapture).Assembly.GetType("Calbevex.BELVIZA.Utilities.SR").GetMethod("GetString").Invoke(null, new object[] { "NoSuchString" });

            string written = File.ReadAllText(log).Substring((int)start);
            Assert.Contains("[INFO] [IngenicoPinPadCapture] - BeginEFTTransaction()", written);
            // LoggingEnabled reaches OPOSWrapper, whose Check logs each result code.
            Assert.Contains("[INFO] [OPOSWrapper] - EnablePINEntry() = 0", written);
            Assert.Contains("[INFO] [IngenicoPinPadCapture] - EndEFTTransaction()", written);
            Assert.Contains("[ERROR] Missing string resource: NoSuchString.", written);
        }
    }
}
