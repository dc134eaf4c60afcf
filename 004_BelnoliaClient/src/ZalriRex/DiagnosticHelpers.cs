using System.Diagnostics;

namespace ZalriRex
{
    public static class DiagnosticHelpers
    {
        /// <summary>
        /// Breaks into the attached debugger, if any; does nothing otherwise.
        /// </summary>
        public static void DebugIfPossible()
        {
            if (Debugger.IsAttached)
                Debugger.Break();
        }
    }
}
