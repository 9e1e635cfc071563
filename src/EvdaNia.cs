using System;

namespace TaldeNo
{
    /// <summary>
    /// Carries its own message and code in fields; the base Exception message is left at its
    /// default.
    /// </summary>
    class EvdaNia: Exception
    {
        public string ErrorMsg;
        public SollanoErrorCode ErrorCode;

        public EvdaNia() {}
        public EvdaNia(string msg, SollanoErrorCode code)
        {
            ErrorMsg = msg;
            ErrorCode = code;
        }
    }
}
