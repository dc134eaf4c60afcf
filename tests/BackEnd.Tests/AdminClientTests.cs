/*
 * Tests the admin console's plugin-setting grid rows, the web-chat provider's description and the
 * bot configuration's JSON against small in-memory XML and JSON inputs. Each grid test loads the
 * shared Schema, picks one SettingProperty or SettingPropertyChoice node by XPath through Row, and
 * binds it to a plugin data element built by Data. Reads and writes then go straight to that
 * element, and the Plugin's SettingsModified flag records each write. The filter test changes grid
 * filters shared by every descriptor, so it restores them in a finally block.
 */
using System.Collections.Generic;
using System.Xml;
using Belnolia.Client.Admin;
using Belnolia.Plugins.Client;
using Belnolia.Plugins.Client.Messaging;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The admin console's non-UI parts: plugin settings in the property grid (015), the web-chat
    /// media provider configurator (021) and the messaging bot configuration (023).
    /// </summary>
    public class AdminClientTests
    {
        /// <summary>
        /// Three attributes cover the cases the tests need: server has a Connection category, port
        /// has none, and retry is an advanced MinDuration in Connection. The schema-level
        /// SettingPropertyChoice describes a token that the data keeps as an add element with key
        /// and value rather than as an attribute.
        /// </summary>
        private const string Schema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
            " <xs:element name='application'><xs:complexType>" +
            "  <xs:attribute name='server' type='xs:string' use='required'><xs:annotation><xs:appinfo>" +
            "   <SettingProperty Category='Connection'/></xs:appinfo></xs:annotation></xs:attribute>" +
            "  <xs:attribute name='port' type='xs:int' use='required'><xs:annotation><xs:appinfo>" +
            "   <SettingProperty/></xs:appinfo></xs:annotation></xs:attribute>" +
            "  <xs:attribute name='retry' type='xs:int' use='required'><xs:annotation><xs:appinfo>" +
            "   <SettingProperty Category='Connection' Type='MinDuration' Level='Advanced'/></xs:appinfo></xs:annotation></xs:attribute>" +
            " </xs:complexType></xs:element>" +
            " <xs:annotation><xs:appinfo><SettingPropertyChoice key='token' type='xs:string' Category='Auth'/></xs:appinfo></xs:annotation>" +
            "</xs:schema>";

        /// <summary>
        /// The schema is reloaded on each call, so rows share no schema document. The xs prefix
        /// must be registered because most of the XPaths the tests pass use it, and the same
        /// manager goes to the descriptor.
        /// </summary>
        private static XmlPluginSettingPropertyDescriptor Row(Plugin plugin, XmlNode data, string xpath)
        {
            var schema = new XmlDocument();
            schema.LoadXml(Schema);
            var ns = new XmlNamespaceManager(schema.NameTable);
            ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
            return new XmlPluginSettingPropertyDescriptor(plugin, schema.SelectSingleNode(xpath, ns), data, ns);
        }

        private static XmlElement Data(string application)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<plugin>" + application + "</plugin>");
            return doc.DocumentElement;
        }

        [Fact]
        public void PluginSettingRowsReadAndWriteThePluginData()
        {
            var plugin = new Plugin(new AdminCore());
            var data = Data("<application server='srv1' port='5060'/>");

            var server = Row(plugin, data, "//xs:attribute[@name='server']//SettingProperty");
            Assert.Equal("server", server.Name);
            Assert.Equal("Connection", server.Category);
            Assert.Equal("srv1", server.GetValue(null));
            var port = Row(plugin, data, "//xs:attribute[@name='port']//SettingProperty");
            Assert.Equal(5060, port.GetValue(null));
            // The port SettingProperty names no Category, so the row gets the default category
            // attribute.
            Assert.Equal(System.ComponentModel.CategoryAttribute.Default, port.Attributes[typeof(System.ComponentModel.CategoryAttribute)]);
            // Reading values does not mark the plugin modified; only the SetValue below does.
            Assert.False(plugin.SettingsModified);
            server.SetValue(null, "srv2");
            Assert.Equal("srv2", data.SelectSingleNode("application/@server").Value);
            Assert.True(plugin.SettingsModified);

            // The choice node sits outside any xs:attribute, so its XPath needs no prefix.
            var token = Row(plugin, data, "//SettingPropertyChoice");
            Assert.Equal(typeof(XmlOptionalString), token.PropertyType);
            ((XmlOptionalString)token.GetValue(null)).Value = "abc";
            // Setting the optional string adds an add element keyed token under application;
            // setting it to null removes that element again.
            Assert.Equal("abc", data.SelectSingleNode("application/add[@key='token']/@value").Value);
            ((XmlOptionalString)token.GetValue(null)).Value = null;
            Assert.Null(data.SelectSingleNode("application/add"));
        }

        [Fact]
        public void AdvancedAndUndefinedRowsFollowTheGridFilters()
        {
            var plugin = new Plugin(new AdminCore());
            var data = Data("<application server='srv1'/>");
            var retry = Row(plugin, data, "//xs:attribute[@name='retry']//SettingProperty");
            var server = Row(plugin, data, "//xs:attribute[@name='server']//SettingProperty");
            var filters = XmlPluginSettingPropertyDescriptor.GridFilters;
            try
            {
                // retry is Advanced, so it stays hidden until ShowAdvanced is set. With
                // OnlyShowDefined it is hidden again because the data has no retry attribute,
                // while server, which is defined, stays visible.
                Assert.False(retry.IsBrowsable);
                Assert.True(server.IsBrowsable);
                filters.ShowAdvanced = true;
                Assert.True(retry.IsBrowsable);
                filters.OnlyShowDefined = true;
                Assert.False(retry.IsBrowsable);
                Assert.True(server.IsBrowsable);
            }
            finally
            {
                // GridFilters is static and shared by all rows, so leaving these on would change
                // the results of other tests.
                filters.ShowAdvanced = false;
                filters.OnlyShowDefined = false;
            }
        }

        [Fact]
        public void MinDurationCreatesTheMissingAttributeOnChange()
        {
            var plugin = new Plugin(new AdminCore());
            var data = Data("<application server='srv1'/>");
            var retry = Row(plugin, data, "//xs:attribute[@name='retry']//SettingProperty");
            Assert.Equal(typeof(XmlMinDuration), retry.PropertyType);
            var minutes = (XmlMinDuration)retry.GetValue(null);
            // The retry attribute is missing, so the value reads as -1; assigning that same -1
            // leaves both the data and the modified flag untouched.
            Assert.Equal(-1, minutes.Value);
            minutes.Value = -1;
            Assert.False(plugin.SettingsModified);
            // A real change creates retry='15' on the application element.
            minutes.Value = 15;
            Assert.Equal("15", data.SelectSingleNode("application/@retry").Value);
            Assert.True(plugin.SettingsModified);
            Assert.Equal(15, ((XmlMinDuration)retry.GetValue(null)).Value);
        }

        [Fact]
        public void WebChatProviderDescribesItsDestination()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<config><Destination>sales-queue</Destination></config>");
            var provider = new WebChatMediaProviderConfig { ConfigNode = doc.DocumentElement };
            // With only ConfigNode set, the description stays "Not configured"; the Destination
            // text shows only after Config is set.
            Assert.Equal("Not configured", provider.ConfigDescription);
            provider.Config = doc.DocumentElement;
            Assert.Equal("sales-queue", provider.ConfigDescription);
            Assert.Equal(MediaProviderConfiguratorCapabilities.ConfigurationDialog | MediaProviderConfiguratorCapabilities.PropertyPage, provider.Capabilities);
        }

        [Fact]
        public void BotConfigReadsAndWritesItsJson()
        {
            var config = new BotConfig(new AdminCore());
            config.ConfigText = "{\"context\":\"sales\",\"queues\":[{\"id\":\"q1\",\"description\":\"Queue 1\"},{\"id\":\"q1\",\"description\":\"Queue one\"}],\"languages\":[{\"id\":\"fr\",\"description\":\"French\"}]}";
            Assert.Equal("sales", config.Context);
            // Duplicate queue ids keep the last description, so q1 maps to "Queue one" and the
            // text read back drops the first entry. Skills, absent from the text, stay null.
            Assert.Equal(new Dictionary<string, string> { { "q1", "Queue one" } }, config.Queues);
            Assert.Null(config.Skills);
            Assert.Equal("{\"context\":\"sales\",\"queues\":[{\"id\":\"q1\",\"description\":\"Queue one\"}],\"languages\":[{\"id\":\"fr\",\"description\":\"French\"}]}", config.ConfigText);

            // A list left out of the text keeps its current entries.
            config.ConfigText = "{\"context\":null,\"skills\":[{\"id\":\"s1\",\"description\":\"Skill\"}]}";
            // A context given explicitly as null clears Context, unlike a list that is left out.
            Assert.Null(config.Context);
            Assert.Equal("Skill", config.Skills["s1"]);
            Assert.Equal("French", config.Languages["fr"]);
        }
    }
}
