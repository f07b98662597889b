/*
 * Declares one operation that receives an untyped state object to apply.
 */
namespace WinVideoChat
{
    public interface ISwitchable
    {
        void UtilizeState(object state);
    }
}
