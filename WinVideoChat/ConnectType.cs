/*
 * Enumerates two connection kinds: VIDEO_CHAT and VOIP_CHAT.
 */
namespace WinVideoChat
{
    public enum ConnectType
    {
        VIDEO_CHAT,
        VOIP_CHAT
    }
}
