// Stand-in for the API of the DCCI device host, which loads capture plug-ins and cannot be had
// here. It holds only what IngenicoPinPadCapture overrides and what a host calls on it.
using System;
using System.Collections.Generic;

namespace Calbevex.BELVIZA.DCCI.Device.Api
{
    public delegate void statusDelegate(Status status);
    public delegate void capturedResultDelegate(Result result);
    public delegate void previewResultDelegate(Result result);

    public enum DevType
    {
        PinPad
    }

    public class Status
    {
        public enum States
        {
            NotInitialized,
            Initialized,
            ExtensionReady,
            ExtensionStarting,
            ExtensionStarted,
            ExtensionCapturing,
            ExtensionCaptured,
            ExtensionStopping,
            ExtensionNotStarted,
            ExtensionException
        }

        public Status(States state)
            : this(state, null, null, null)
        {
        }

        public Status(States state, string message, string stackTrace, string code)
        {
            State = state;
            Message = message;
            StackTrace = stackTrace;
            Code = code;
        }

        public States State { get; }
        public string Message { get; }
        public string StackTrace { get; }
        public string Code { get; }
    }

    public class Result
    {
        public enum DataTypes
        {
            Captured_Pin
        }

        public DataTypes TypeElement { get; set; }
        public object DataElement { get; set; }
    }

    public abstract class CMCaptureDevice
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract DevType DeviceType { get; }
        public abstract string DeviceVersion { get; }
        public abstract string PluginVersion { get; }
        public abstract Status.States State { get; set; }
        public abstract Exception Error { get; set; }
        public abstract Dictionary<string, object> Parameters { get; }
        public abstract statusDelegate StatusDelegate { set; }
        public abstract capturedResultDelegate CapturedResultDelegate { set; }
        public abstract previewResultDelegate PreviewResultDelegate { set; }

        public void Initialize(Dictionary<string, object> initParameters)
        {
            InitializeImpl(initParameters);
        }

        public void Start()
        {
            StartImpl();
        }

        public void Capture(Dictionary<string, object> parameters)
        {
            CaptureImpl(parameters);
        }

        protected abstract void InitializeImpl(Dictionary<string, object> initParameters);
        protected abstract void StartImpl();
        protected abstract void CaptureImpl(Dictionary<string, object> parameters);
        public abstract void Calibrate(Dictionary<string, object> calibrationParameters);
        public abstract void Stop();
        public abstract void Terminate();
        public abstract List<string> GetConnectedDeviceList();
        public abstract void Dispose();
    }
}
