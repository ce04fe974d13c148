/*
 * Carries the text of one conversion warning to WarningOccurred subscribers.
 */
using System;

namespace FENVOLOR.Converters
{
    public class WarningOccurredEventArgs : EventArgs
    {
        public string Message;
        public WarningOccurredEventArgs(string _message)
        {
            Message = _message;
        }
    }
}
