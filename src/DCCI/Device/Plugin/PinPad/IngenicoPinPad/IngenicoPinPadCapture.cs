/*
 * Drives a PIN pad through OPOSWrapper as a capture-device plugin whose host sees progress only
 * through State. InitializeImpl hooks the status handler and applies parameters by reflection.
 * StartImpl, CaptureImpl and Stop each hand their work to a Task and return at once. StartPinPad
 * opens or reuses the wrapper and clears its input, CapturePin builds a PinCaptureRequest from the
 * properties and passes the response to the captured-result delegate, and StopThread clears input
 * and returns to ExtensionNotStarted. Every State assignment raises PropertyChanged, which
 * UpdateStatus turns into a status callback; failures are stored in Error, which forces
 * ExtensionException, rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;

using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using System.Threading;
using System.Threading.Tasks;
using Calbevex.BELVIZA.Utilities.Ingenico;
using System.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Calbevex.BELVIZA.DCCI.Device.Plugin.PinPad.IngenicoPinPad
{
    /// <summary>
    /// Initialize, start, capture, stop and display-text first check State and, when it is not one
    /// they accept, record an "Invalid State" error instead of acting.
    /// </summary>
    public sealed class IngenicoPinPadCapture : CMCaptureDevice, INotifyPropertyChanged
    {
        /// <summary>
        /// Reported unchanged by DeviceVersion, as _pluginVersion is by PluginVersion.
        /// </summary>
        const string _ingenicoVersion = "iPP320";
        const string _pluginVersion = "Ingenico PinPad Capture 1.0";
        internal const string DefaultTitle = "PinPad Capture";

        private previewResultDelegate _previewResultDelegate;
        private capturedResultDelegate _capturedResultDelegate;
        private statusDelegate _statusDelegate;
        /// <summary>
        /// Created by StartPinPad only when null, replaced by DisplayText and disposed by Dispose;
        /// StopThread keeps it, so a later start reuses the same wrapper.
        /// </summary>
        private OPOSWrapper _pinPad = null;
        /// <summary>
        /// Holds the last non-null error; the setter ignores null, so once set it can be replaced
        /// but never cleared.
        /// </summary>
        private Exception _error = null;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Maps each public property name of the runtime type to its PropertyInfo; SetValues looks
        /// names up here and Parameters hands out this same dictionary.
        /// </summary>
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        private Status.States _state = Status.States.NotInitialized;
        /// <summary>
        /// Serializes status callbacks in UpdateStatus, which can be reached from task threads, the
        /// capture thread and the caller's thread.
        /// </summary>
        private object _lock = new object();
        private int _keyIndex = 0;
        private string _deviceModel = "iPP320";
        private string _encryptionType = "DUKPT";
        private string _pan = "456789123456789";
        private int _captureTimeout = 30000;
        private int _promptID = 1;
        private int _promptLanguageID = 1033;
        private int _minPinLength = 4;
        private int _maxPinLength = 12;


        public IngenicoPinPadCapture()
        {
            Title = IngenicoPinPadCapture.DefaultTitle;

            // GetProperties also returns read-only properties such as Name and Description;
            // SetValues later skips those that have no public setter.
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo info in properties)
            {
                _properties.Add(info.Name, info);
            }
        }



        #region Properties

        [Browsable(true), DefaultValue(false)]
        [SRDisplayNameAttribute("LoggingEnabledName")]
        [SRPropertyDescriptionAttribute("LoggingEnabledDesc", "bool LoggingEnabled")]
        [SRCategoryAttribute("OptionsCategory")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool LoggingEnabled { get; set; }

        [Browsable(true), DefaultValue(DefaultTitle)]
        [SRDisplayNameAttribute("ActivityTitleName")]
        [SRPropertyDescriptionAttribute("ActivityTitleDesc", "string Title")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Title { get; set; }


        [Browsable(true)]
        [SRDisplayNameAttribute("DeviceModelName")]
        [SRPropertyDescriptionAttribute("DeviceModelDesc", "string DeviceModel")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DeviceModel
        {
            get { return _deviceModel; }
            set
            {
                _deviceModel = value;
            }
        }



        [Browsable(true)]
        [SRDisplayNameAttribute("EncryptionTypeName")]
        [SRPropertyDescriptionAttribute("EncryptionTypeDesc", "string EncryptionType")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string EncryptionType
        {
            get { return _encryptionType; }
            set
            {
                _encryptionType = value;
            }
        }

        [Browsable(true)]
        [SRDisplayNameAttribute("PrimaryAccountNumberName")]
        [SRPropertyDescriptionAttribute("PrimaryAccountNumberDesc", "string PrimaryAccountNumber")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string PrimaryAccountNumber
        {
            get { return _pan; }
            set
            {
                _pan = value;
            }
        }


        [Browsable(true)]
        [SRDisplayNameAttribute("CaptureTimeoutName")]
        [SRPropertyDescriptionAttribute("CaptureTimeoutDesc", "int CaptureTimeout")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int CaptureTimeout
        {
            get { return _captureTimeout; }
            set
            {
                _captureTimeout = value;
            }
        }




        [Browsable(true)]
        [SRDisplayNameAttribute("PromptIDName")]
        [SRPropertyDescriptionAttribute("PromptIDDesc", "int PromptID")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int PromptID
        {
            get { return _promptID; }
            set
            {
                _promptID = value;
            }
        }





        [Browsable(true)]
        [SRDisplayNameAttribute("PromptLanguageIDName")]
        [SRPropertyDescriptionAttribute("PromptLanguageIDDesc", "int PromptLanguageID")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int PromptLanguageID
        {
            get { return _promptLanguageID; }
            set
            {
                _promptLanguageID = value;
            }
        }



        [Browsable(true)]
        [SRDisplayNameAttribute("KeyIndexName")]
        [SRPropertyDescriptionAttribute("KeyIndexDesc", "int KeyIndex")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int KeyIndex
        {
            get { return _keyIndex; }
            set
            {
                _keyIndex = value;
            }
        }


        [Browsable(true)]
        [SRDisplayNameAttribute("MinPinLengthName")]
        [SRPropertyDescriptionAttribute("MinPinLengthDesc", "int MinPinLength")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int MinPinLength
        {
            get { return _minPinLength; }
            set
            {
                _minPinLength = value;
            }
        }

        [Browsable(true)]
        [SRDisplayNameAttribute("MaxPinLengthName")]
        [SRPropertyDescriptionAttribute("MaxPinLengthDesc", "int MaxPinLength")]
        [SRCategoryAttribute("OptionsCategory")]
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int MaxPinLength
        {
            get { return _maxPinLength; }
            set
            {
                _maxPinLength = value;
            }
        }
        #endregion

        [XmlIgnore]
        [Browsable(false)]
        public override Status.States State
        {
            get { return _state; }
            // Raises PropertyChanged on every assignment, even when the value is unchanged, so
            // each step of an operation produces a status callback once InitializeImpl has hooked
            // the handler.
            set
            {
                _state = value;
                OnPropertyChanged("State");
            }
        }

        [XmlIgnore]
        [Browsable(false)]
        public override Exception Error
        {
            get { return _error; }
            set
            {
                // A null value is ignored; a non-null one also switches State to
                // ExtensionException, whose status callback carries this error's message and stack
                // trace.
                if (value != null)
                {
                    _error = value;
                    this.State = Status.States.ExtensionException;
                }
            }
        }

        /// <summary>
        /// Assigns each value to the public property of its name; a value of the wrong type throws
        /// and stops the rest of the loop, recorded as Error.
        /// </summary>
        public void SetValues(Dictionary<string, object> newValues)
        {
            try
            {
                if (newValues != null)
                {
                    foreach (KeyValuePair<string, object> kvp in newValues)
                    {

                        // Unknown keys and read-only properties are skipped without error. For
                        // example {"CaptureTimeout": 15000} sets the timeout, while
                        // {"CaptureTimeout": "15000"} makes SetValue throw because a string is not
                        // an int.
                        if (_properties.ContainsKey(kvp.Key) && _properties[kvp.Key] is PropertyInfo)
                        {
                            PropertyInfo setProperty = (PropertyInfo)_properties[kvp.Key];
                            if (setProperty.GetSetMethod() != null)
                            {
                                setProperty.SetValue(this, kvp.Value, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        /// <summary>
        /// Shows a fixed text on the device. Unlike StartPinPad, it always disposes any existing
        /// wrapper and opens a new one with a different CCOType member, then reports
        /// ExtensionStarted.
        /// </summary>
        public void DisplayText()
        {
            if ((this.State != Status.States.ExtensionReady) && (this.State != Status.States.ExtensionNotStarted))
            {
                Error = new Exception("Invalid State");
                return;
            }

            try
            {
                this.State = Status.States.ExtensionStarting;
                if (_pinPad != null)
                {
                    _pinPad.Dispose();
                    _pinPad = null;
                }
                _pinPad = new OPOSWrapper(OPOSWrapper.CCOType.IngenicoPINPadDevice, this.DeviceModel);
                _pinPad.DisplayText("This is test from plugin...");
                this.State = Status.States.ExtensionStarted;
            }
            catch (Exception ex)
            {
                Error = ex;
                return;
            }
        }

        public void StartPinPad()
        {
            // Accepting ExtensionNotStarted as well as ExtensionReady lets the device be started
            // again after Stop; the wrapper from an earlier start is reused if present.
            if ((this.State != Status.States.ExtensionReady) && (this.State != Status.States.ExtensionNotStarted))
            {
                Error = new Exception("Invalid State");
                return;
            }

            try
            {
                this.State = Status.States.ExtensionStarting;
                
                if (_pinPad == null)
                {
                    _pinPad = new OPOSWrapper(OPOSWrapper.CCOType.IngenicoPINPadEDevice, this.DeviceModel);
                }
               
                // If clearing fails, the state stays ExtensionException.
                ClearPinPadDisplay();
                if (this.State != Status.States.ExtensionException)
                    this.State = Status.States.ExtensionStarted;

            }
            catch (Exception ex)
            {
                Error = ex;
                return;
            }
        }

        public void CapturePin(object threadContext)
        {
            // Accepting ExtensionCaptured lets captures repeat without stopping; both start paths
            // leave State at ExtensionStarted.
            if ((this.State != Status.States.ExtensionStarted) && (this.State != Status.States.ExtensionCaptured))
            {
                Error = new Exception("Invalid State");
                return;
            }


            try
            {
                this.State = Status.States.ExtensionCapturing;

                Result rslt = new Result();
                // Starts as an empty response, so if _pinPad is null the thread does nothing and
                // the delegate still receives this object with State ExtensionCaptured.
                PinCaptureResponse resp = new PinCaptureResponse();
                // The fixed 0 is passed through to the request unchanged.
                PinCaptureRequest req = new PinCaptureRequest(EncryptionType, PrimaryAccountNumber, CaptureTimeout, PromptLanguageID, PromptID, 0, MinPinLength, MaxPinLength, KeyIndex);

                // The device calls run on a new thread whose lambda writes resp; the Join below
                // blocks this task until they finish, so resp is read only after that write.
                Thread t = new Thread(() =>
                {
                    try
                    {
                        if (_pinPad != null)
                        {
                            DebugOut("BeginEFTTransaction()");
                            _pinPad.BeginPinPadCapture(req, LoggingEnabled);

                            DebugOut("EndEFTTransaction()");
                            resp = _pinPad.EndEFTTransaction(0, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Error = ex;
                    }
                });

                // The apartment is set before Start because a thread's apartment state cannot be
                // changed once it is running.
                t.SetApartmentState(ApartmentState.MTA);
                t.Start();
                t.Join();

                // A failure on the device thread has already set ExtensionException.
                if (this.State != Status.States.ExtensionException)
                    this.State = Status.States.ExtensionCaptured;

                // The result is delivered only when no error was recorded and a delegate is set;
                // the type tag tells the receiver that DataElement holds a PinCaptureResponse.
                if (this.State != Status.States.ExtensionException && this.State != Status.States.ExtensionNotStarted && _capturedResultDelegate != null)
                {
                    rslt.TypeElement = Result.DataTypes.Captured_Pin;
                    rslt.DataElement = resp;
                    _capturedResultDelegate(rslt);
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                this.State = Status.States.ExtensionException;
            }

            return;
        }

        /// <summary>
        /// Used by StartPinPad and StopThread; any exception from the wrapper is recorded and
        /// leaves State at ExtensionException, which callers test afterwards instead of catching.
        /// </summary>
        public void ClearPinPadDisplay()
        {
            try
            {
                _pinPad.ClearInput();
            }
            catch (Exception ex)
            {
                Error = ex;
                this.State = Status.States.ExtensionException;
            }
        }

        void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means an unsubscribe on another thread between the
            // null check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        void DebugOut(string msg)
        {
            if (LoggingEnabled)
            {
                // Writes, for example, "[IngenicoPinPadCapture] - EndEFTTransaction()" and only
                // when LoggingEnabled is true.
                Log.WriteInformation(string.Format("[{0}] - {1}", this.GetType().Name, msg));
            }
        }

        private void PropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            // Only State changes are forwarded; other names raised through OnPropertyChanged are
            // ignored.
            if (e.PropertyName == "State")
            {
                this.UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            if (_statusDelegate != null)
            {
                bool gotLock = false;
                try
                {
                    // Entering with the ref flag lets the finally block call Exit only when the
                    // lock was actually taken.
                    Monitor.Enter(_lock, ref gotLock);
                    if (State == Status.States.ExtensionException)
                    {
                        // In the exception state the status carries Error's message and stack
                        // trace; the last argument is a fixed value passed as is.
                        _statusDelegate(new Status(Status.States.ExtensionException, Error.Message, Error.StackTrace, "FF"));
                    }
                    else
                    {
                        _statusDelegate(new Status(State));
                    }
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(_lock);
                    }
                }
            }
        }

        public override void Calibrate(Dictionary<string, object> calibrationParameters)
        {
            // Applies the same name-to-property assignment as initialization, without any State
            // check.
            this.SetValues(calibrationParameters);
        }

        public override string Description
        {
            get { return Strings.PinPadCaptureActivityDesc; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public override DevType DeviceType
        {
            get { return DevType.PinPad; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public string InstructionText
        {
            get { return Strings.InstructionsText; }
        }

        /// <summary>
        /// The handler is hooked before the state check, once however often this is called.
        /// </summary>
        protected override void InitializeImpl(Dictionary<string, object> initParameters)
        {
            this.PropertyChanged -= new PropertyChangedEventHandler(this.PropertyChangedEvent);
            this.PropertyChanged += new PropertyChangedEventHandler(this.PropertyChangedEvent);

            // Initializing again is allowed from ExtensionNotStarted, reached after Stop, as well
            // as on first use.
            if ((State != Status.States.NotInitialized) && (State != Status.States.ExtensionNotStarted))
            {
                Error = new Exception("Invalid State");
                return;
            }

            // Initialized is reported before the parameters are applied and ExtensionReady after,
            // so the status delegate sees both steps.
            State = Status.States.Initialized;

            this.SetValues(initParameters);

            State = Status.States.ExtensionReady;
        }

        protected override void StartImpl()
        {
            // Returns before the device is opened; the outcome reaches the host only through State
            // and the status callbacks.
            Task t = new Task(StartPinPad);
            t.Start();
        }

        public override void Stop()
        {
            // Accepting ExtensionException lets the host stop, and then start again, after a
            // failure.
            if ((State != Status.States.ExtensionStarted) && (State != Status.States.ExtensionCaptured) && (State != Status.States.ExtensionException))
            {
                Error = new Exception("Invalid State");
                return;
            }

            Task t = new Task(StopThread,2);
            t.Start();
            return;
        }

        private void StopThread(object objectContext)
        {
            State = Status.States.ExtensionStopping;

            // The wrapper is kept rather than disposed; ExtensionNotStarted then allows both
            // StartPinPad and InitializeImpl again.
            if (_pinPad != null)
            {
                ClearPinPadDisplay();
            }

            State = Status.States.ExtensionNotStarted;
        }

        public override void Terminate()
        {
            // Terminate and Dispose do the same work.
            Dispose();
        }

        public override string Name
        {
            get { return Strings.IngenicoPinPadCaptureDeviceName; }
        }

        [XmlIgnore]
        [Browsable(false)]
        public override Dictionary<string, object> Parameters
        {
            // Returns the live dictionary of PropertyInfo objects, not current values; changes to
            // it alter what SetValues can set.
            get { return _properties; }
        }

        [XmlIgnore]
        [Browsable(false)]
        public override statusDelegate StatusDelegate
        {
            set { _statusDelegate = value; }
        }

        public override string DeviceVersion
        {
            get { return _ingenicoVersion; }
        }

        public override string PluginVersion
        {
            get { return _pluginVersion; }

        }

        protected override void CaptureImpl(Dictionary<string, object> parameters)
        {
            // Like StartImpl, returns at once; the response arrives later through the
            // captured-result delegate.
            Task t = new Task(CapturePin,3);
            t.Start();
        }

        public override capturedResultDelegate CapturedResultDelegate
        {
            set { _capturedResultDelegate = value; }
        }

        public override previewResultDelegate PreviewResultDelegate
        {
            set { _previewResultDelegate = value; }
        }

        public override List<string> GetConnectedDeviceList()
        {
            // Always a new, empty list.
            return new List<string>();
        }

        public override void Dispose()
        {
            if (_pinPad != null)
            {
                // Input is cleared before the wrapper is disposed; the wrapper is disposed even if
                // clearing throws.
                try
                {
                    _pinPad.ClearInput();
                }
                finally
                {
                    _pinPad.Dispose();
                }
            }

            // Removing the status handler and clearing the event means later State changes notify
            // no one.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged -= new PropertyChangedEventHandler(this.PropertyChangedEvent);
                this.PropertyChanged = null;
            }
        }
    }
}
