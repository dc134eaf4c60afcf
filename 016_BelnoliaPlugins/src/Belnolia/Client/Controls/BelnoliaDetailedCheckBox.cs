namespace Belnolia.Client.Controls
{
  using System.Windows.Controls;

  /// <summary>
  /// The check box of the settings editors, whose content holds the option and the text that explains it.
  /// </summary>
  internal class BelnoliaDetailedCheckBox : CheckBox
  {
  }
}
