using System;

namespace SPCreateDB
{
    public delegate void UserMessageEvent(object sender, clsMessageEventArgs args);
    public delegate void DMOThreadEvent(object sender, EventArgs args);

    /// <summary>
    /// Empty arguments (ErrorStatus false) mean the sequence completed.
    /// </summary>
    public class clsMessageEventArgs : EventArgs
    {
        public bool ErrorStatus = false;
        public string ErrorMessage = "";
    }
}
