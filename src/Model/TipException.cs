using System;

namespace FensaZo.Common.Model
{
    /// <summary>
    /// Code defaults to 0 when not given, and msg becomes Message.
    /// </summary>
    public class TipException : Exception
    {
        public int Code { get; private set; }

        public TipException(string msg, int code = 0) : base(msg)
        {
            this.Code = code;
        }
    }
}
