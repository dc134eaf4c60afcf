/*
 * Declares one interface whose only member returns a long.
 */
namespace ZDK_NET
{
    public interface Obsolete_EventHandle
    {
        long EventHandle();
    }
}
