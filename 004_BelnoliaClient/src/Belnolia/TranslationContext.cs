/*
 * Looks a text up from the current UI culture outward through its parent cultures. Each culture's
 * file is parsed at most once into a static cache that all instances share, under a lock. Entries
 * are keyed by context plus source text, so one source text can be translated differently in two
 * contexts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Belnolia
{
    /// <summary>
    /// Translates the texts of one context (a dialog, a model) into the current UI culture. The
    /// translations are read from Translations/&lt;culture&gt;.xml under the application folder:
    /// &lt;translations&gt;&lt;context name="..."&gt;&lt;text key="source"&gt;translation&lt;/text&gt;...
    /// A text without a translation is returned as it is.
    /// </summary>
    public class TranslationContext
    {
        /// <summary>
        /// Keyed by culture name, shared across all contexts, and never emptied. Edits to a
        /// translation file are picked up only by a new process.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> s_Cultures = new Dictionary<string, Dictionary<string, string>>();
        private readonly string m_Context;

        public TranslationContext(string context)
        {
            m_Context = context;
        }

        public string Translate(string text)
        {
            if (text == null)
                return null;
            // For de-CH, this tries de-CH, then de, then stops. The invariant culture has an empty
            // Name and is its own Parent, so the length test is what ends the loop.
            for (CultureInfo culture = CultureInfo.CurrentUICulture; culture != null && culture.Name.Length > 0; culture = culture.Parent)
            {
                string translated;
                if (Load(culture.Name).TryGetValue(m_Context + "\u0001" + text, out translated))
                    return translated;
            }
            // If no culture on the chain has the entry, the source text itself is returned.
            return text;
        }

        private static Dictionary<string, string> Load(string cultureName)
        {
            // The lock makes concurrent first calls for one culture load the file once. It is held
            // while the file is read.
            lock (s_Cultures)
            {
                Dictionary<string, string> texts;
                if (s_Cultures.TryGetValue(cultureName, out texts))
                    return texts;
                // Ordinal comparison, so a source text must match its key attribute exactly, case
                // included.
                texts = new Dictionary<string, string>(StringComparer.Ordinal);
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations", cultureName + ".xml");
                // A missing file is cached as an empty dictionary, so it is not looked for again.
                if (File.Exists(file))
                {
                    var doc = new XmlDocument();
                    // An exception from malformed XML leaves the method before anything is cached,
                    // so the next call tries the file again.
                    doc.Load(file);
                    // Only text elements directly under a context under the root translations
                    // element count. If a key appears twice in one context, the later element
                    // wins.
                    foreach (XmlElement text in doc.SelectNodes("/translations/context/text"))
                        texts[((XmlElement)text.ParentNode).GetAttribute("name") + "\u0001" + text.GetAttribute("key")] = text.InnerText;
                }
                s_Cultures[cultureName] = texts;
                return texts;
            }
        }
    }
}
