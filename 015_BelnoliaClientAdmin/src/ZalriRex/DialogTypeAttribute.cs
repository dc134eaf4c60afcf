using System;

namespace ZalriRex
{
    /// <summary>
    /// Names ("Type, Assembly") the dialog that edits the marked configuration class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DialogTypeAttribute : Attribute
    {
        public string Type { get; set; }
    }
}
