/*
 * Holds the configuration for a transcriber plugin: service and storage addresses, recording
 * source and file format, credentials, a rule-set map and an optional webhook address, each kept
 * in a private field behind a property. Each setter stores the value and then raises a change
 * notification through the inherited FirePropertyChanged. Setting WebhookUri also announces the
 * two private properties computed from it. The constructor assigns the fixed Id and fills the
 * rule-set map with its single default entry, and GetPluginType names the application type this
 * configuration belongs to.
 */
using ZalriRex;
using ZalriRex.ApplicationServer;
using LandaBex;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Belnolia.Plugins
{
    public enum TranscriberRecordingSource
    {
        Uri,
        Id
    }

    public enum TranscriberRecordingExtension
    {
        Wav,
        Mp3
    }

    [Editor(typeof(ZENDAVOTranscriberSettingsEditor), typeof(System.Windows.Controls.UserControl))]
    public class ZENDAVOTranscriberSettings : HttpApplicationCommonSettings, ITranscriberSettingsProvider
    {
        /// <summary>
        /// RuleSets hands out this map itself, so callers that add or remove entries change it
        /// without raising a notification; only ReloadRuleSets announces changes.
        /// </summary>
        private Dictionary<string, string> m_RuleSets = new Dictionary<string, string>();

        public IDictionary<string, string> RuleSets
        {
            get
            {
                return m_RuleSets;
            }
        }

        private string m_NCCServiceUri;
        public string NCCServiceUri
        {
            get { return m_NCCServiceUri; }
            set { m_NCCServiceUri = value; FirePropertyChanged("NCCServiceUri"); }
        }

        private TranscriberRecordingSource m_RecordingSource;
        public TranscriberRecordingSource RecordingSource
        {
            get { return m_RecordingSource; }
            set { m_RecordingSource = value; FirePropertyChanged("RecordingSource"); }
        }

        private TranscriberRecordingExtension m_RecordingExtension;
        public TranscriberRecordingExtension RecordingExtension
        {
            get { return m_RecordingExtension; }
            set { m_RecordingExtension = value; FirePropertyChanged("RecordingExtension"); }
        }

        private string m_RecordingStorageUri;
        public string RecordingStorageUri
        {
            get { return m_RecordingStorageUri; }
            set { m_RecordingStorageUri = value; FirePropertyChanged("RecordingStorageUri"); }
        }

        private string m_RuleSetsEditorType;
        public string RuleSetsEditorType
        {
            get { return m_RuleSetsEditorType; }
            set { m_RuleSetsEditorType = value; FirePropertyChanged("RuleSetsEditorType"); }
        }

        private string m_WebhookUri;
        public string WebhookUri
        {
            get { return m_WebhookUri; }
            // UsesWebhook and WebhookDescription are both computed from this value, so they are
            // notified here as well.
            set { m_WebhookUri = value; FirePropertyChanged("WebhookUri"); FirePropertyChanged("UsesWebhook"); FirePropertyChanged("WebhookDescription"); }
        }

        private string m_ApiKey;
        public string ApiKey
        {
            get { return m_ApiKey; }
            set { m_ApiKey = value; FirePropertyChanged("ApiKey"); }
        }

        private string m_Authorization;
        public string Authorization
        {
            get { return m_Authorization; }
            set { m_Authorization = value; FirePropertyChanged("Authorization"); }
        }

        public ZENDAVOTranscriberSettings()
            : base()
        {
            Id = "ZENDAVO_Transcriber";

            ReloadRuleSets();
        }

        private bool UsesWebhook
        {
            // An empty string counts the same as null, so either one means no webhook.
            get { return (!string.IsNullOrEmpty(WebhookUri)); }
            set
            {
                if (value)
                {
                    // Reads the session object stored under "SessionInfo" in the current
                    // application domain and takes the location of its "admin" entry; a location
                    // that is not an absolute URI makes the Uri constructor throw.
                    var location = new Uri(((ISession)AppDomain.CurrentDomain.GetData("SessionInfo"))["admin"].Location);
                    // GetLeftPart with Authority keeps the scheme, host and port and drops the
                    // path and query, so the webhook always sits at the root of the admin server's
                    // address.
                    WebhookUri = location.GetLeftPart(UriPartial.Authority) + "/zendavo_transcriber";
                }
                else
                {
                    // Clearing goes through the WebhookUri setter, so the same three notifications
                    // fire.
                    WebhookUri = null;
                }
            }
        }

        private string WebhookDescription
        {
            get
            {
                return WebhookUri;
            }
        }

        public override string GetPluginType()
        {
            return "Belnolia.Plugins.ZENDAVOTranscriberApplication, ZENDAVO.Transcriber";
        }

        public void ReloadRuleSets()
        {
            // Dictionary.Add throws on a duplicate key, so without this clear a second call would
            // fail; after each call the map holds exactly one entry.
            m_RuleSets.Clear();
            m_RuleSets.Add("default", "Main");
            FirePropertyChanged("RuleSets");
        }
    }
}
