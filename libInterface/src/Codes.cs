/*
 * Enumerates three error codes from zero: no reader, no smartcard, unknown.
 */
namespace libInterface
{
    public enum Codes
    {
        ReaderNotConnected =0,
        SmartcardNotConnected = 1,
        UnknownError = 2
    }
}
