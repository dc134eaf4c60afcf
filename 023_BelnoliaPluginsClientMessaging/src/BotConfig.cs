/*
 * Holds a bot's settings, a context string and three id-to-description maps for languages, queues
 * and skills, and converts them to and from JSON text. DeserializeFromText reads an object whose
 * "queues", "skills" and "languages" entries are arrays of {id, description} objects into
 * dictionaries keyed by id. SerializeToText writes the same shape back, so its output can be read
 * again by DeserializeFromText.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Belnolia.Client.Admin;

namespace Belnolia.Plugins.Client.Messaging
{
    [ZalriRex.DialogType(Type = "Belnolia.Plugins.Client.Messaging.DlgBotConfigure, MessagingSettings")]
    [AdminSave(SkipSave = true)]
    public class BotConfig : BasePreprocessorConfig
    {
        #region CTOR

        public BotConfig(AdminObject parent) : base(parent)
        {

        }

        public BotConfig(AdminCore core) : base(core)
        {

        }

        #endregion

        #region Properties

        public string Context { get; set; }

        public Dictionary<string, string> Languages { get; set; }

        public Dictionary<string, string> Queues { get; set; }

        public Dictionary<string, string> Skills { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Null or empty text leaves every property unchanged. Each list found in the text replaces
        /// its dictionary with a new one, while a list absent from the text keeps the previous
        /// dictionary. Duplicate ids keep the last entry: ids "a","a" with descriptions "x","y"
        /// give "a" -&gt; "y".
        /// </summary>
        public override void DeserializeFromText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);

            // Newtonsoft yields arrays here as JArray, which the loops below rely on; a context
            // that is not a JSON string becomes null.
            Context = json.ContainsKey("context") ? json["context"] as string : null;
            // Any exception while reading the lists, such as an entry without "id" or a value that
            // is not an array, is swallowed; a dictionary already filled keeps its entries and
            // later lists are not read.
            try
            {
                if (json.ContainsKey("queues"))
                {
                    Queues = new Dictionary<string, string>();
                    foreach (JToken val in (json["queues"] as JArray))
                    {
                        var id = val["id"].ToString();
                        var desc = val["description"].ToString();
                        Queues[id] = desc;
                    }
                }

                if (json.ContainsKey("skills"))
                {
                    Skills = new Dictionary<string, string>();
                    foreach (JToken val in (json["skills"] as JArray))
                    {
                        var id = val["id"].ToString();
                        var desc = val["description"].ToString();
                        Skills[id] = desc;
                    }
                }
                if (json.ContainsKey("languages"))
                {
                    Languages = new Dictionary<string, string>();
                    foreach (JToken val in (json["languages"] as JArray))
                    {
                        var id = val["id"].ToString();
                        var desc = val["description"].ToString();
                        Languages[id] = desc;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Context is always written, even when null; a null dictionary is left out, so reading the
        /// text back keeps that property unchanged, and an empty dictionary is written as an empty
        /// array.
        /// </summary>
        protected override string SerializeToText()
        {
            var json = new Dictionary<string, object> { { "context", Context } };

            if (Queues != null)
            {
                var list = new List<Dictionary<string, string>>();
                foreach (var key in Queues)
                {
                    list.Add(new Dictionary<string, string>() { { "id", key.Key }, { "description", key.Value } });
                }
                json.Add("queues", list);
            }
            if (Skills != null)
            {
                var list = new List<Dictionary<string, string>>();
                foreach (var key in Skills)
                {
                    list.Add(new Dictionary<string, string>() { { "id", key.Key }, { "description", key.Value } });
                }
                json.Add("skills", list);
            }
            if (Languages != null)
            {
                var list = new List<Dictionary<string, string>>();
                foreach (var key in Languages)
                {
                    list.Add(new Dictionary<string, string>() { { "id", key.Key }, { "description", key.Value } });
                }
                json.Add("languages", list);
            }

            return JsonConvert.SerializeObject(json);
        }

        #endregion
    }
}
