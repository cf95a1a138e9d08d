/*
 * Event data carrying one progress message string, stored exactly as given.
 */
using System;

namespace TelleVex
{
    public class UpdateProgressMessageEventArgs : EventArgs
    {
        public string Message;

        public UpdateProgressMessageEventArgs(string message)
        {
            Message = message;
        }

    }
}
