/*
 * Wraps an OPOS PINPad control. The constructor opens, claims and enables it, and each later call
 * passes its result code to Check, which logs the code when logging is on and throws on anything
 * but success. PIN entry is asynchronous: BeginPinPadCapture enables entry and then blocks until
 * the DataEvent or ErrorEvent handler stores a result code and signals the shared AutoResetEvent,
 * or until the timeout passes. EndEFTTransaction then reads the PIN block and security information
 * off the control.
 */
using System;
using System.Threading;
using OPOS;

namespace Calbevex.BELVIZA.Utilities.Ingenico
{
    /// <summary>
    /// Drives an Ingenico PIN pad through its OPOS PINPad control. Every call whose result code is
    /// not OPOS_SUCCESS throws.
    /// </summary>
    public class OPOSWrapper
    {
        public enum CCOType
        {
            IngenicoPINPadDevice,
            IngenicoPINPadEDevice
        }

        const int OposSuccess = 0;
        /// <summary>
        /// Result code that Check receives when no entry event arrives in time.
        /// </summary>
        const int OposTimeout = 112;

        private OPOSPINPad _pad = new OPOSPINPad();
        private AutoResetEvent _entryEnded = new AutoResetEvent(false);
        private int _entryResult;
        /// <summary>
        /// False until the first capture, so the constructor's calls are never logged. After that
        /// it keeps the last capture's setting for later calls.
        /// </summary>
        private bool _logging;

        /// <summary>
        /// Opens, claims and enables the logical device that the model names.
        /// </summary>
        public OPOSWrapper(CCOType type, string model)
        {
            // In the tests an empty model name fails here, giving the message "Device was not
            // found in POS CCO.".
            if (_pad.Open(model) != OposSuccess)
            {
                throw new Exception(SR.GetString("PinPadNotFound"));
            }
            Check("ClaimDevice", _pad.ClaimDevice(1000));
            _pad.DeviceEnabled = true;
            // A data event counts as success whatever status it carries. An error event passes its
            // own code, which Check then throws on.
            _pad.DataEvent += status => EntryEnded(OposSuccess);
            _pad.ErrorEvent += EntryEnded;
        }

        public void DisplayText(string text)
        {
            Check("DisplayText", _pad.DisplayText(text));
        }

        /// <summary>
        /// Begins the EFT transaction and waits for the PIN entry to end, at most the request's
        /// timeout in milliseconds.
        /// </summary>
        public void BeginPinPadCapture(PinCaptureRequest request, bool logging)
        {
            _logging = logging;
            _pad.AccountNumber = request.PrimaryAccountNumber;
            _pad.Amount = request.Amount;
            _pad.MinimumPINLength = request.MinPinLength;
            _pad.MaximumPINLength = request.MaxPinLength;
            _pad.Prompt = request.PromptID;
            _pad.PromptLanguage = request.PromptLanguageID;
            Check("BeginEFTTransaction", _pad.BeginEFTTransaction(request.EncryptionType, request.KeyIndex));

            // Clears a signal left by an entry that ended after an earlier wait had timed out;
            // that signal would otherwise end this wait at once.
            _entryEnded.Reset();
            Check("EnablePINEntry", _pad.EnablePINEntry());
            // WaitOne takes milliseconds, and -1 waits without limit. On timeout Check gets 112
            // and throws "OPOS EnablePINEntry failed with result code 112.".
            Check("EnablePINEntry", _entryEnded.WaitOne(request.CaptureTimeout) ? _entryResult : OposTimeout);
        }

        /// <param name="reserved">Not read by the wrapper.</param>
        public PinCaptureResponse EndEFTTransaction(int completionCode, bool reserved)
        {
            // The PIN block and security information are read before the transaction is ended. If
            // ending fails, Check throws and no response is returned.
            PinCaptureResponse response = new PinCaptureResponse();
            response.EncryptedPIN = _pad.EncryptedPIN;
            response.AdditionalSecurityInformation = _pad.AdditionalSecurityInformation;
            Check("EndEFTTransaction", _pad.EndEFTTransaction(completionCode));
            return response;
        }

        public void ClearInput()
        {
            Check("ClearInput", _pad.ClearInput());
        }

        public void Dispose()
        {
            // The steps run in order and the first failing one throws, so the later ones are
            // skipped.
            _pad.DeviceEnabled = false;
            Check("ReleaseDevice", _pad.ReleaseDevice());
            Check("Close", _pad.Close());
        }

        private void EntryEnded(int resultCode)
        {
            // Runs on the thread that raises the event. The code is written before Set, and the
            // waiter reads it only after WaitOne returns true.
            _entryResult = resultCode;
            _entryEnded.Set();
        }

        private void Check(string call, int resultCode)
        {
            if (_logging)
            {
                Log.WriteInformation(String.Format("[OPOSWrapper] - {0}() = {1}", call, resultCode));
            }
            if (resultCode != OposSuccess)
            {
                throw new Exception(String.Format("OPOS {0} failed with result code {1}.", call, resultCode));
            }
        }
    }
}
