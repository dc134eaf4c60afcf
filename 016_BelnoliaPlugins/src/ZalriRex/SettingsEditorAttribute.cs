namespace ZalriRex
{
  using System;

  /// <summary>
  /// Marks a WPF control as the editor of the plugin settings class named by SettingsTypeName, so the
  /// admin console can find the editor for the settings it shows.
  /// </summary>
  [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
  internal class SettingsEditorAttribute : Attribute
  {
    public string SettingsTypeName { get; set; }
  }
}
