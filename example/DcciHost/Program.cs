/*
 * Runs the PIN pad capture plug-in from the console the way its host would. It prints the
 * plug-in's description and browsable properties, then converts the name=value arguments through
 * those same property descriptors. Each call to the plug-in is followed by WaitFor, which reads
 * one queue that both delegates feed. The exit code is 1 if an exception status or a timeout was
 * seen, else 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DCCI.Device.Plugin.PinPad.IngenicoPinPad;
using Calbevex.BELVIZA.Utilities.Ingenico;

namespace DcciHost
{
    /// <summary>
    /// Does the DCCI host's part: describes the plug-in, hands it the name=value parameters given
    /// on the command line, and drives it through start, two captures, stop, display and terminate.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Holds Status.States and Result.DataTypes values boxed as object. A boxed enum equals
        /// only a value of the same enum type, so WaitFor never mistakes one kind of report for the
        /// other, even where their numbers match.
        /// </summary>
        static readonly BlockingCollection<object> Events = new BlockingCollection<object>();
        static bool failed;

        static int Main(string[] args)
        {
            IngenicoPinPadCapture plugin = new IngenicoPinPadCapture();
            Console.WriteLine("{0}: {1}", plugin.Name, plugin.Description);
            Console.WriteLine("Type {0}, device {1}, plug-in {2}", plugin.DeviceType, plugin.DeviceVersion, plugin.PluginVersion);
            Console.WriteLine(plugin.InstructionText);
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(plugin);
            foreach (PropertyDescriptor property in properties.Cast<PropertyDescriptor>().Where(p => p.IsBrowsable))
            {
                Console.WriteLine("[{0}] {1} = {2}: {3}", property.Category, property.DisplayName, property.GetValue(plugin), property.Description);
            }

            plugin.StatusDelegate = status =>
            {
                Console.WriteLine("Status: {0} {1}", status.State, status.Message);
                // Or-assignment keeps the flag set once any exception status arrives; later
                // statuses can't clear it.
                failed |= status.State == Status.States.ExtensionException;
                Events.Add(status.State);
            };
            plugin.CapturedResultDelegate = result =>
            {
                PinCaptureResponse response = (PinCaptureResponse)result.DataElement;
                Console.WriteLine("Result: {0} EncryptedPIN={1} AdditionalSecurityInformation={2}", result.TypeElement, response.EncryptedPIN, response.AdditionalSecurityInformation);
                Events.Add(result.TypeElement);
            };

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            foreach (string arg in args)
            {
                // Splits at the first '=' only, so "Name=a=b" gives the value "a=b". An argument
                // without '=' has no pair[1] and throws.
                string[] pair = arg.Split(new[] { '=' }, 2);
                PropertyDescriptor property = properties[pair[0]];
                // A name that matches a plug-in property exactly goes through that property's type
                // converter, so CaptureTimeout=15000 becomes an int. Any other name keeps its
                // string.
                parameters[pair[0]] = property == null ? pair[1] : property.Converter.ConvertFromInvariantString(pair[1]);
            }
            plugin.Initialize(parameters);
            plugin.Calibrate(parameters);

            plugin.Start();
            WaitFor(Status.States.ExtensionStarted);
            for (int i = 0; i < 2; i++)
            {
                plugin.Capture(new Dictionary<string, object>());
                // Statuses such as ExtensionCapturing arrive in the same queue and are passed over
                // until the captured result comes.
                WaitFor(Result.DataTypes.Captured_Pin);
            }
            plugin.Stop();
            WaitFor(Status.States.ExtensionNotStarted);
            // DisplayText reports ExtensionStarting and ExtensionStarted, as the tests expect, so
            // the plug-in is stopped a second time before Terminate.
            plugin.DisplayText();
            plugin.Stop();
            WaitFor(Status.States.ExtensionNotStarted);
            plugin.Terminate();
            return failed ? 1 : 0;
        }

        /// <summary>
        /// Waits, at most a minute for each report, until the one expected or an exception arrives.
        /// </summary>
        static void WaitFor(object expected)
        {
            object report;
            // The minute applies to each take, so a run of other reports can stretch the whole
            // wait beyond it.
            while (Events.TryTake(out report, 60000))
            {
                if (report.Equals(expected) || report.Equals(Status.States.ExtensionException))
                {
                    return;
                }
            }
            Console.WriteLine("No {0} reported in time.", expected);
            // Returns anyway, so Main goes on with the next step; only the exit code records the
            // miss.
            failed = true;
        }
    }
}
