using System;

namespace TaldeNo
{
    /// <summary>
    /// Carries its own message and code in fields; the message is also handed to Exception.
    /// </summary>
    partial class EvdaNia: Exception
    {
        public string ErrorMsg;
        public SollanoErrorCode ErrorCode;

        public EvdaNia() {}
        public EvdaNia(string msg, SollanoErrorCode code)
            : base(msg)
        {
            ErrorMsg = msg;
            ErrorCode = code;
            mPPError = code;
        }
    }
}
