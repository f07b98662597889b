namespace WinVideoChat
{
    // Handed to the native Hangup as an int.
    public enum HangupReasonType
    {
        I_ENDED_CALL,
        I_TIMED_OUT
    }
}
