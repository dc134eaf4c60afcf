namespace Belnolia
{
  /// <summary>
  /// Translates the texts of one screen, named by its context, into the user's language. No
  /// translation catalogue ships with these parts, so a text comes back as it is written.
  /// </summary>
  internal class TranslationContext
  {
    private readonly string m_Context;

    public TranslationContext( string context )
    {
      m_Context = context;
    }

    public string Translate( string text )
    {
      return text;
    }
  }
}
