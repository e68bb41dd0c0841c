/*
 * Carries a numeric error code, the plain message and optional attempt information for a failed
 * step; the base Exception message adds a prefix, so code 5 with "bad" becomes "CDMException(5)
 * :bad".
 */
using System;
using static CDM.DataCollection;

namespace CDM
{
    [Serializable]
    public class CDMException : Exception
    {
        private readonly uint _error_code;
        private readonly string _message;
        private AttemptInfo _error_info;

        public CDMException(uint error_code, string message, AttemptInfo info = null)
            : base("CDMException(" + error_code + ") :" + message)
        {
            _error_code = error_code;
            _message = message;
            _error_info = info;
        }

        public uint getCode()
        {
            return _error_code;
        }

        public string getMessage()
        {
            return _message;
        }

        public AttemptInfo getInfo()
        {
            return _error_info;
        }
    }
}
