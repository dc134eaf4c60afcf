using System;

namespace ZalriRex
{
    /// <summary>
    /// Media of a contact or of an agent's availability; flags, so several can be asked at once.
    /// </summary>
    [Flags]
    public enum MediaType
    {
        Voice = 1,
        Mail = 2,
        Chat = 4
    }
}
