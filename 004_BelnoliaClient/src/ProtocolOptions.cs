namespace Belnolia.Client
{
    /// <summary>
    /// Layout of the web service's replies: one key=value pair per line.
    /// </summary>
    public static class ProtocolOptions
    {
        public static readonly string[] LineSeparator = { "\r\n", "\n" };
        public static readonly char[] ValueSeparator = { '=' };
    }
}
