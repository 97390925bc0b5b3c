namespace Calbevex.BELVIZA.Utilities.Ingenico
{
    /// <summary>
    /// What the PINPad control reports after a PIN entry.
    /// </summary>
    public class PinCaptureResponse
    {
        public string EncryptedPIN { get; set; }
        public string AdditionalSecurityInformation { get; set; }
    }
}
