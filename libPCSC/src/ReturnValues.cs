/*
 * Turns a native PC/SC result, passed as UIntPtr, into the PCSC_RETURN enum, compares it with an
 * expected code or gets its text from HelperClass.GetAttrDesc; pcscException builds its message
 * from that text.
 */
using System;
using System.Linq;

namespace libPCSC
{
    public static class ReturnValues
    {
        
        public static Boolean IsRet(UIntPtr result, PCSC_RETURN PResult)
        {
            return UIntRet(result) == PResult;
        }

        public static PCSC_RETURN UIntRet(UIntPtr result)
        {
            try
            {
                // The pointer-sized value goes through ulong and then long before the enum cast;
                // any exception in that conversion is reported as SCARD_F_UNKNOWN_ERROR.
                return (PCSC_RETURN)(long)(ulong)result;
            }
            catch
            {
                return PCSC_RETURN.SCARD_F_UNKNOWN_ERROR;
            }
        }

        public static string StringifyError(PCSC_RETURN code)
        {
            return HelperClass.GetAttrDesc(code);
        }
        
    }


    public class pcscException : Exception
    {
        private UIntPtr MessageCode = UIntPtr.Zero;
        /// <summary>
        /// Creates pcscException without MessageCode
        /// </summary>
        public pcscException()
        {

        }
        /// <summary>
        /// Creates pcscException without MessageCode
        /// </summary>
        /// <param name="sMessage">Message from Exception</param>
        public pcscException(string sMessage) : base(sMessage)
        {

        }

        /// <summary>
        /// Creates pcscException with MessageCode
        /// </summary>
        /// <param name="message">Return Value from Pcsc-Library</param>
        public pcscException(UIntPtr message) : base (ReturnValues.StringifyError(ReturnValues.UIntRet(message)))
        {
            // The raw code is kept only by this constructor; the others leave it at UIntPtr.Zero.
            MessageCode = message;
        }
    }
}
