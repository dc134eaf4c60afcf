/*
 * Tests for the Belnolia.ClientV2 supervision objects: an OutboundItem filled from rows of
 * strings, its real-time, history and remark values, and ChartPieces. They check how raw strings
 * become numbers, time spans and flags, which property-change notifications fire, and how remarks
 * switch the item's ExtendedRunning on and off and are translated with the UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Belnolia.ClientV2;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Supervision V2 (Belnolia.ClientV2): outbound items filled from raw rows, their remarks and
    /// the chart pieces.
    /// </summary>
    public class SupervisionV2Tests
    {
        [Fact]
        public void OutboundItemIsFilledFromRawDataAndAnnouncesChanges()
        {
            var item = new OutboundItem();
            var changes = new List<string>();
            OutboundItem groupChanged = null;
            item.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            // The group-changed event passes the item itself, which the assertion below checks
            // with Assert.Same.
            item.OutboundSupGroupChanged += i => groupChanged = i;

            item.Update(new[] { "o1", "Outbound 1", "g1", "c1", "Campaign", "Voice", "1", "p1", "sup1", "Predictive", "1" });
            Assert.Equal("Outbound 1", item.Description);
            Assert.Equal(1, item.MediaTypeId);
            Assert.True(item.ExtendedRunning);
            Assert.Same(item, groupChanged);
            Assert.Contains("ExtendedRunning", changes);

            // Of these five values the test expects the last, 4, to be Online and the first, 0, to
            // be ActiveTargetedCallbacks.
            item.RealTime.Update(new[] { "0", "1", "2", "3", "4" });
            Assert.Equal(4, item.RealTime.Online);
            Assert.Equal(0, item.RealTime.ActiveTargetedCallbacks);
            // Durations are read both as a plain count of seconds, 90 here, and as an hh:mm:ss
            // text, 00:02:00 here.
            item.History.Update(new[] { "3", "90", "1", "00:02:00" });
            Assert.Equal(TimeSpan.FromSeconds(90), item.History.DialledTime);
            Assert.Equal(TimeSpan.FromMinutes(2), item.History.EndInSystemProcessingTime);

            changes.Clear();
            // Feeding the same row again raises no PropertyChanged, so notifications only follow
            // values that actually change.
            item.Update(new[] { "o1", "Outbound 1", "g1", "c1", "Campaign", "Voice", "1", "p1", "sup1", "Predictive", "1" });
            Assert.Empty(changes);
        }

        [Fact]
        public void RemarksStopTheItemAndTranslate()
        {
            var item = new OutboundItem();
            // The handler is attached after this first fill, so only changes caused by the remarks
            // are recorded.
            item.Update(new[] { "o1", "", "", "", "", "", "0", "", "", "", "1" });
            var changes = new List<string>();
            item.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            // A paused remark clears Running, and the owning item raises exactly one change,
            // ExtendedRunning; the second value gives the connection probability.
            item.Remarks.Update(new[] { "Paused (by planning)", "0.75", "1.5", "2" });
            Assert.False(item.Remarks.Running);
            Assert.False(item.ExtendedRunning);
            Assert.Equal(new[] { "ExtendedRunning" }, changes);
            Assert.Equal(0.75f, item.Remarks.ConnectionProbability);
            Assert.Equal("Paused (by planning)", item.Remarks.TranslatedDialRemark);

            // Two remarks separated by a semicolon come back in the other order, joined by a
            // comma, and neither stops the item.
            item.Remarks.Update(new[] { "Limited by lines restrictions; Congestion ratio is abnormally high, peventing new dialing" });
            Assert.True(item.ExtendedRunning);
            Assert.Equal("Congestion ratio is abnormally high, peventing new dialing, Limited by lines restrictions", item.Remarks.TranslatedDialRemark);
            // A remark about a missing dialing group stops the item again.
            item.Remarks.Update(new[] { "Not linked to a dialing group (no associated agent?)" });
            Assert.False(item.ExtendedRunning);
        }

        [Fact]
        public void RemarksUseTheTranslationsOfTheUiCulture()
        {
            // The translations are read from fr.xml under the Translations folder of the base
            // directory, in the BelnoliaSupervisionOutbound context, and the test expects a fr-BE
            // UI culture to pick that file.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "fr.xml"),
                "<translations><context name='BelnoliaSupervisionOutbound'><text key='Paused'>En pause</text></context></translations>");
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-BE");
                var remarks = new OutboundRemarksValues();
                remarks.Update(new[] { "Paused" });
                Assert.Equal("En pause", remarks.TranslatedDialRemark);
            }
            finally
            {
                // The culture is restored in finally so later tests on this thread see the culture
                // they started with.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void ChartPiecesUpdateTheValueOfTheirKey()
        {
            var pieces = new ChartPieces { new ChartPiece { Key = "online", Name = "Online" }, new ChartPiece { Key = "waiting", Name = "Waiting" } };
            var changes = new List<string>();
            pieces[1].PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            pieces.UpdateValue("waiting", 7);
            // A key that no piece has is ignored without an exception, and the other piece keeps
            // its value.
            pieces.UpdateValue("unknown", 9);
            Assert.Equal(0, pieces[0].Value);
            Assert.Equal(7, pieces[1].Value);
            Assert.Equal(new[] { "Value" }, changes);
        }
    }
}
