using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Marks a property filled from the raw supervision data: the value at RawDataIndex, converted
    /// to the property's type, or by an ISupervisionDataConverter of ConverterType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SupervisionDataAttribute : Attribute
    {
        public int RawDataIndex { get; set; }
        public Type ConverterType { get; set; }
    }

    /// <summary>
    /// Marks a child collection that SupervisionItem creates in its constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SupervisionAutoInitPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the property that describes an item.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SupervisionDescriptionPropertyAttribute : Attribute
    {
        public SupervisionDescriptionPropertyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }
    }

    /// <summary>
    /// Turns one raw supervision value into a property value.
    /// </summary>
    public interface ISupervisionDataConverter
    {
        object Convert(string rawValue);
    }

    /// <summary>
    /// Reads a raw number (invariant culture) as a float; an empty value gives 0.
    /// </summary>
    public class NumericToFloatConverterFactory : ISupervisionDataConverter
    {
        public object Convert(string rawValue)
        {
            if (string.IsNullOrEmpty(rawValue))
                return 0f;
            return (float)double.Parse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A set of supervision values, filled from one row of raw data by Update.
    /// </summary>
    public class SupervisionDataCollection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string name)
        {
            try
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Sets each [SupervisionData] property from rawData[RawDataIndex] and announces the ones
        /// whose value changed; indexes past the end of the row are left as they are.
        /// </summary>
        public void Update(IList<string> rawData)
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var data = (SupervisionDataAttribute)Attribute.GetCustomAttribute(property, typeof(SupervisionDataAttribute));
                if (data == null || data.RawDataIndex >= rawData.Count)
                    continue;
                object value = data.ConverterType != null
                    ? ((ISupervisionDataConverter)Activator.CreateInstance(data.ConverterType)).Convert(rawData[data.RawDataIndex])
                    : ConvertRaw(rawData[data.RawDataIndex], property.PropertyType);
                if (!Equals(property.GetValue(this, null), value))
                {
                    property.SetValue(this, value, null);
                    FirePropertyChanged(property.Name);
                }
            }
        }

        private static object ConvertRaw(string raw, Type type)
        {
            if (type == typeof(string))
                return raw;
            if (string.IsNullOrEmpty(raw))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(bool))
                return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(TimeSpan))
                return raw.Contains(":") ? TimeSpan.Parse(raw, CultureInfo.InvariantCulture) : TimeSpan.FromSeconds(double.Parse(raw, CultureInfo.InvariantCulture));
            if (type.IsEnum)
                return Enum.ToObject(type, int.Parse(raw, CultureInfo.InvariantCulture));
            return System.Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A supervised item (campaign, queue, ...): its own values plus child collections, which the
    /// constructor creates for every [SupervisionAutoInitProperty] property.
    /// </summary>
    public class SupervisionItem : SupervisionDataCollection
    {
        protected SupervisionItem()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (Attribute.IsDefined(property, typeof(SupervisionAutoInitPropertyAttribute)))
                    property.SetValue(this, Activator.CreateInstance(property.PropertyType), null);
            }
        }
    }

    /// <summary>Production figures of an outbound item.</summary>
    public class ProductionValues : SupervisionDataCollection
    {
    }

    /// <summary>Contact list figures of an outbound item.</summary>
    public class ContactListInfoValues : SupervisionDataCollection
    {
    }

    /// <summary>Real-time totals over the inbound activities.</summary>
    public class InboundRealTimeTotal : SupervisionDataCollection
    {
    }
}
