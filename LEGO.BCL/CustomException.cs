using System;
using System.Diagnostics;

namespace LEGO.BCL
{
    /// <summary>
    /// Carries the stack where it was created, so it can be logged without being thrown.
    /// </summary>
    public class CustomException : Exception
    {
        readonly string _stackTrace;

        public CustomException(string message) : base(message)
        {
            _stackTrace = new StackTrace(1, true).ToString();
        }

        public override string StackTrace
        {
            get { return base.StackTrace ?? _stackTrace; }
        }
    }
}
