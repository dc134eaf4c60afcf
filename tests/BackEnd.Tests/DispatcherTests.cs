/*
 * Exercises MainDispatcher through several DispatcherClient instances, each built for a set of
 * item types. Triggers, data and removal notices set by one client reach the others, and unstored
 * values are asked of the client that handles the item type. Every test builds a fresh dispatcher,
 * so registrations and data never carry over between tests. Agent availability and warnings go
 * through DispatcherExtensions helpers.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	public class DispatcherTests
	{
		/// <summary>
		/// Clients differ only in their item types; all of them take every event type in cache
		/// mode.
		/// </summary>
		private static DispatcherClient Client(MainDispatcher dispatcher, DispatcherItemTypes types)
		{
			return new DispatcherClient(dispatcher, types, DispatcherEventTypes.All, DispatcherDataModes.Cache);
		}

		[Fact]
		public void TriggerSetByOneClientReachesEveryClientRegisteredForIt()
		{
			var dispatcher = new MainDispatcher();
			DispatcherClient sender = Client(dispatcher, DispatcherItemTypes.Contact);
			DispatcherClient byType = Client(dispatcher, DispatcherItemTypes.Service);
			DispatcherClient anyType = Client(dispatcher, DispatcherItemTypes.Session);
			var received = new List<string>();
			// Of four registrations, only the Service-typed one and the any-type one on the same
			// trigger should be reached.
			byType.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactInitiated", (type, id, trigger, args) => received.Add("type " + id + " " + args));
			byType.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@ContactInitiated", (type, id, trigger, args) => received.Add("wrong type"));
			anyType.RegisterTriggerTarget("@@ContactInitiated", (type, id, trigger, args) => received.Add("any " + type));
			anyType.RegisterTriggerTarget("@@Other", (type, id, trigger, args) => received.Add("wrong trigger"));

			// TriggerItem returns true when some target was reached; the type-specific target runs
			// before the any-type one.
			Assert.True(sender.TriggerItem(DispatcherItemTypes.Service, "S1", "@@ContactInitiated", "C7"));
			Assert.Equal(new[] { "type S1 C7", "any Service" }, received);

			// A null target unregisters (as applications do on Unload); then nobody is reached.
			byType.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactInitiated", (DispatcherEventDelegate)null);
			anyType.RegisterTriggerTarget("@@ContactInitiated", null);
			// With both targets removed nobody is reached, so TriggerItem returns false.
			Assert.False(sender.TriggerItem(DispatcherItemTypes.Service, "S1", "@@ContactInitiated", "C7"));
		}

		[Fact]
		public void DataSetByOneClientIsReadAndSeenChangingByAnother()
		{
			var dispatcher = new MainDispatcher();
			DispatcherClient writer = Client(dispatcher, DispatcherItemTypes.Contact);
			DispatcherClient reader = Client(dispatcher, DispatcherItemTypes.Contact);
			var changes = new List<string>();
			// A null item id listens to DialCount on every contact; the DialInfo listener watches
			// only C2.
			reader.RegisterDataChangeTarget(DispatcherItemTypes.Contact, null, "DialCount", (type, id, name, value) => changes.Add(id + "=" + value));
			reader.RegisterDataChangeTarget(DispatcherItemTypes.Contact, "C2", "DialInfo", (type, id, name, value) => changes.Add("info " + id));

			// Setting two values on C1 fires only "C1=2", because the DialInfo listener is bound
			// to C2.
			Assert.True(writer.SetItemData(DispatcherItemTypes.Contact, "C1", new[] { "DialCount", "DialInfo" }, new object[] { 2, "a;b" }));
			writer.SetItemData(DispatcherItemTypes.Contact, "C2", "DialInfo", "c");

			// Data names match without regard to case.
			Assert.Equal(2, reader.GetItemData(DispatcherItemTypes.Contact, "C1", "dialcount"));
			// A batch read keeps the order of the names and gives null for a name never set.
			Assert.Equal(new object[] { 2, "a;b", null }, reader.GetItemData(DispatcherItemTypes.Contact, "C1", new[] { "DialCount", "DialInfo", "None" }));
			// The same id under another item type has no data.
			Assert.Null(reader.GetItemData(DispatcherItemTypes.Agent, "C1", "DialCount"));
			Assert.Equal(new[] { "DialCount", "DialInfo" }, reader.ListItemData(DispatcherItemTypes.Contact, "C1").Select(d => d.Key).OrderBy(k => k));
			Assert.Equal(new[] { "C1=2", "info C2" }, changes);
		}

		[Fact]
		public void ValuesNotStoredAreAskedOfTheClientThatExecutesTheItemType()
		{
			var dispatcher = new MainDispatcher();
			DispatcherClient acd = Client(dispatcher, DispatcherItemTypes.User);
			DispatcherClient other = Client(dispatcher, DispatcherItemTypes.Contact);
			// The client that handles User items answers PickupQueues for any id and returns null
			// for other names.
			acd.ItemExecuted += (type, id, name, tag) => name == "PickupQueues" ? "Q1;Q2 for " + id : null;

			Assert.Equal("Q1;Q2 for A1", other.GetItemData(DispatcherItemTypes.User, "A1", "PickupQueues"));
			Assert.Null(other.GetItemData(DispatcherItemTypes.User, "A1", "Unknown"));
			// No client answers Contact lookups, so this read is null.
			Assert.Null(other.GetItemData(DispatcherItemTypes.Contact, "A1", "PickupQueues"));
		}

		[Fact]
		public void RemovedItemsLoseTheirDataAndAreReportedToClientsOfTheirType()
		{
			var dispatcher = new MainDispatcher();
			// Only the owner handles User items, so only it should hear of the removal.
			DispatcherClient owner = Client(dispatcher, DispatcherItemTypes.Queue | DispatcherItemTypes.User);
			DispatcherClient other = Client(dispatcher, DispatcherItemTypes.Contact);
			var removed = new List<string>();
			owner.ItemRemoved += (type, id) => removed.Add(type + " " + id);
			other.ItemRemoved += (type, id) => removed.Add("wrong client");

			Assert.True(other.AddItem(DispatcherItemTypes.User, "A1"));
			// A second add of the same item returns false, as does a second remove at 454.
			Assert.False(other.AddItem(DispatcherItemTypes.User, "A1"));
			other.SetItemData(DispatcherItemTypes.User, "A1", "State", "Ready");
			Assert.True(other.RemoveItem(DispatcherItemTypes.User, "A1"));
			Assert.False(other.RemoveItem(DispatcherItemTypes.User, "A1"));

			// Removal drops the item's data, so State reads back as null.
			Assert.Null(owner.GetItemData(DispatcherItemTypes.User, "A1", "State"));
			Assert.Equal(new[] { "User A1" }, removed);
		}

		// ZalriRex.MediaType is defined both here and in the client assembly, so the test passes media 0.
		[Fact]
		public void AgentAvailabilityAndWarningsReachTheirHandlers()
		{
			var dispatcher = new MainDispatcher();
			DispatcherClient acd = Client(dispatcher, DispatcherItemTypes.User);
			DispatcherClient chat = Client(dispatcher, DispatcherItemTypes.Session | DispatcherItemTypes.Agent);
			var seen = new List<string>();

			// Availability is refused with false while no handler is registered.
			Assert.False(DispatcherExtensions.SetAgentAvailable(chat, "A1", new AgentMediaAvailability(0, false, true, 1)));
			acd.RegisterAgentAvailableHandler((agentId, media) => seen.AddRange(media.Select(m => agentId + " " + m.Available)));
			acd.RegisterTriggerTarget(DispatcherItemTypes.Agent, DispatcherExtensions.AgentWarningTrigger, (type, id, trigger, args) => seen.Add(id + ": " + args));

			// Once the handler exists the same call succeeds; the warning travels as the
			// AgentWarningTrigger on the agent item.
			Assert.True(DispatcherExtensions.SetAgentAvailable(chat, "A1", new AgentMediaAvailability(0, false, true, 1)));
			Assert.True(DispatcherExtensions.SetAgentWarning(chat, "A1", "Transfer destination not found."));
			Assert.Equal(new[] { "A1 True", "A1: Transfer destination not found." }, seen);
		}
	}
}
