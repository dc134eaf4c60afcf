/*
 * Records which properties a JSON request body actually set, so callers can tell an omitted
 * property from one sent as null or default. Json.NET builds each property of a tracked class
 * through the private contract resolver, which wraps its value provider; every set goes through
 * SetModified, which adds the name to a set kept per body object. GetModifiedProperties reads that
 * set afterwards, and RemoveModifiedProperties clears it.
 */
using Belnolia.Api.Admin.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// Keeps, per request body object, the names of the properties its caller set. Bodies whose
    /// class carries [TrackModifiedProperties(true)] record them while they are deserialised
    /// through <see cref="ContractResolver"/>; a property of a nested tracked object is recorded
    /// as "Parent.Child".
    /// </summary>
    public static class ApiHelper
    {
        /// <summary>
        /// Keyed by object identity and held weakly, so a body's set is released along with the
        /// body itself.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<string>> modified = new ConditionalWeakTable<object, HashSet<string>>();

        /// <summary>
        /// The contract resolver that records set properties; the Web API formatter and the admin
        /// store use it.
        /// </summary>
        public static readonly IContractResolver ContractResolver = new ModifiedPropertiesContractResolver();

        /// <summary>
        /// Returns a copy, so callers cannot alter the record; a null or unrecorded object gives an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<string> GetModifiedProperties(object data)
        {
            HashSet<string> set;
            if (data != null && modified.TryGetValue(data, out set))
                return set.ToArray();
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Without this, a later deserialisation into the same object would add to the names
        /// already recorded.
        /// </summary>
        public static void RemoveModifiedProperties(object data)
        {
            if (data != null)
                modified.Remove(data);
        }

        internal static bool IsTracked(Type type)
        {
            // Inherited lookup, so subclasses of a tracked class are tracked too; Track false
            // turns tracking off.
            var attribute = type.GetCustomAttribute<TrackModifiedPropertiesAttribute>(true);
            return attribute != null && attribute.Track;
        }

        internal static void SetModified(object data, string property, object value)
        {
            var set = modified.GetOrCreateValue(data);
            set.Add(property);
            // If the value is a tracked object, its own names are copied with a prefix: Address
            // with City set gives "Address" and "Address.City".
            if (value != null && IsTracked(value.GetType()))
                foreach (var sub in GetModifiedProperties(value))
                    set.Add(property + "." + sub);
        }

        private class ModifiedPropertiesContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Only properties of tracked classes are wrapped; all others keep Json.NET's
                // default provider.
                if (property.DeclaringType != null && IsTracked(property.DeclaringType) && property.ValueProvider != null)
                    property.ValueProvider = new RecordingValueProvider(property.ValueProvider, property.UnderlyingName);
                return property;
            }
        }

        private class RecordingValueProvider : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly string name;

            public RecordingValueProvider(IValueProvider inner, string name)
            {
                this.inner = inner;
                this.name = name;
            }

            public object GetValue(object target) { return inner.GetValue(target); }

            public void SetValue(object target, object value)
            {
                // The value is stored first, so a set that throws is not recorded.
                inner.SetValue(target, value);
                SetModified(target, name, value);
            }
        }
    }
}
