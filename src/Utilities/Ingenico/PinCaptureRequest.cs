/*
 * Carries the fixed inputs of one PIN entry. OPOSWrapper.BeginPinPadCapture copies them onto the
 * PINPad control and uses CaptureTimeout for its wait.
 */
namespace Calbevex.BELVIZA.Utilities.Ingenico
{
    /// <summary>
    /// The values of one PIN entry, as OPOSWrapper puts them on the PINPad control.
    /// </summary>
    public class PinCaptureRequest
    {
        public PinCaptureRequest(string encryptionType, string primaryAccountNumber, int captureTimeout, int promptLanguageID, int promptID, decimal amount, int minPinLength, int maxPinLength, int keyIndex)
        {
            EncryptionType = encryptionType;
            PrimaryAccountNumber = primaryAccountNumber;
            CaptureTimeout = captureTimeout;
            PromptLanguageID = promptLanguageID;
            PromptID = promptID;
            Amount = amount;
            MinPinLength = minPinLength;
            MaxPinLength = maxPinLength;
            KeyIndex = keyIndex;
        }

        /// <summary>
        /// Becomes BeginEFTTransaction's first argument, and KeyIndex becomes its second.
        /// </summary>
        public string EncryptionType { get; }
        public string PrimaryAccountNumber { get; }
        /// <summary>
        /// Milliseconds the wrapper waits for the entry to end; -1 waits without limit.
        /// </summary>
        public int CaptureTimeout { get; }
        public int PromptLanguageID { get; }
        public int PromptID { get; }
        public decimal Amount { get; }
        public int MinPinLength { get; }
        public int MaxPinLength { get; }
        public int KeyIndex { get; }
    }
}
