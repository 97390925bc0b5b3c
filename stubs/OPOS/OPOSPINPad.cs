// Stand-in for the PIN pad's OPOS (UnifiedPOS) PINPad control and the device behind it, which
// cannot be had here. Its display is standard output and its keypad standard input: one line of
// digits is one PIN entry. It holds no keys, so it reports the ISO 9564 format-0 PIN block in hex
// instead of an encrypted one.
using System;
using System.Linq;
using System.Threading;

namespace OPOS
{
    public class OPOSPINPad
    {
        public const int OPOS_SUCCESS = 0;
        public const int OPOS_E_NOEXIST = 109;
        public const int OPOS_E_FAILURE = 111;

        private int _transactionHost;
        private int _entries;

        public event Action<int> DataEvent;
        public event Action<int> ErrorEvent;

        public bool DeviceEnabled { get; set; }
        public string AccountNumber { get; set; }
        public decimal Amount { get; set; }
        public int MinimumPINLength { get; set; }
        public int MaximumPINLength { get; set; }
        public int Prompt { get; set; }
        public int PromptLanguage { get; set; }
        public string EncryptedPIN { get; private set; }
        public string AdditionalSecurityInformation { get; private set; }

        public int Open(string deviceName)
        {
            return String.IsNullOrWhiteSpace(deviceName) ? OPOS_E_NOEXIST : OPOS_SUCCESS;
        }

        public int ClaimDevice(int timeout)
        {
            return OPOS_SUCCESS;
        }

        public int DisplayText(string data)
        {
            Console.WriteLine(data);
            return OPOS_SUCCESS;
        }

        public int BeginEFTTransaction(string pinPadSystem, int transactionHost)
        {
            _transactionHost = transactionHost;
            return OPOS_SUCCESS;
        }

        /// <summary>
        /// Reads one line from the keypad on its own thread; the entry ends in DataEvent, or in
        /// ErrorEvent when the input ends or the line is no PIN of the allowed length.
        /// </summary>
        public int EnablePINEntry()
        {
            Thread keypad = new Thread(() =>
            {
                try
                {
                    string pin = Console.In.ReadLine();
                    if (pin == null || pin.Length < MinimumPINLength || pin.Length > MaximumPINLength || !pin.All(c => c >= '0' && c <= '9'))
                        throw new FormatException("No PIN entered.");

                    string pan = AccountNumber.Substring(0, AccountNumber.Length - 1);
                    pan = pan.Length > 12 ? pan.Substring(pan.Length - 12) : pan.PadLeft(12, '0');
                    ulong pinField = Convert.ToUInt64(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F'), 16);
                    EncryptedPIN = (pinField ^ Convert.ToUInt64("0000" + pan, 16)).ToString("X16");
                    AdditionalSecurityInformation = String.Format("{0:X14}{1:X6}", _transactionHost, ++_entries);
                }
                catch (Exception)
                {
                    ErrorEvent?.Invoke(OPOS_E_FAILURE);
                    return;
                }
                DataEvent?.Invoke(0);
            });
            keypad.IsBackground = true;
            keypad.Start();
            return OPOS_SUCCESS;
        }

        public int EndEFTTransaction(int completionCode)
        {
            return OPOS_SUCCESS;
        }

        public int ClearInput()
        {
            return OPOS_SUCCESS;
        }

        public int ReleaseDevice()
        {
            return OPOS_SUCCESS;
        }

        public int Close()
        {
            return OPOS_SUCCESS;
        }
    }
}
