using System;

namespace ZalriRex
{
    /// <summary>
    /// Marks a WPF control as the editor of the plugin settings class named by SettingsTypeName, so the
    /// admin console finds the editor for the settings it shows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class SettingsEditorAttribute : Attribute
    {
        public string SettingsTypeName { get; set; }
    }
}
