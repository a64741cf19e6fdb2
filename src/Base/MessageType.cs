/*
 * Integer severity codes for messages shown to the user.
 */
namespace PwbServerAddin.Base
{
    internal enum MessageType : int
    {
        Information = 0,
        Warning = 1,
        Error = 2
    }
}
