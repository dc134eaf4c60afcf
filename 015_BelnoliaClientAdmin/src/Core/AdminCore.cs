using System;
using System.Collections.ObjectModel;

namespace Belnolia.Client.Admin
{
    /// <summary>
    /// The admin console's in-memory configuration: it creates the admin objects and holds the
    /// pauses and resources.
    /// </summary>
    public class AdminCore
    {
        public AdminCore()
        {
            Pauses = new ObservableCollection<Pause>();
            Resources = new ObservableCollection<Resource>();
        }

        public ObservableCollection<Pause> Pauses { get; private set; }

        public ObservableCollection<Resource> Resources { get; private set; }

        /// <summary>
        /// A new object of this core with a new 32-character id; the caller adds it to its list.
        /// </summary>
        public T Create<T>() where T : AdminObject
        {
            var item = (T)Activator.CreateInstance(typeof(T), this);
            item.Id = Guid.NewGuid().ToString("N");
            return item;
        }
    }

    /// <summary>
    /// Base of the objects the admin console edits.
    /// </summary>
    public class AdminObject
    {
        public AdminObject(AdminCore core)
        {
            Core = core;
        }

        public AdminCore Core { get; private set; }

        public string Id { get; set; }
    }

    public class Pause : AdminObject
    {
        public Pause(AdminCore core) : base(core)
        {
        }

        public string GroupKey { get; set; }

        public string Description { get; set; }
    }

    public class Resource : AdminObject
    {
        public Resource(AdminCore core) : base(core)
        {
            Location = new ResourceLocation();
        }

        public string GroupKey { get; set; }

        public string Description { get; set; }

        public ResourceLocation Location { get; private set; }
    }

    /// <summary>
    /// Where a resource lives: the id of its location.
    /// </summary>
    public class ResourceLocation
    {
        public string TargetId { get; set; }
    }

    /// <summary>
    /// A server plugin whose settings document the console edits.
    /// </summary>
    public class Plugin : AdminObject
    {
        public Plugin(AdminCore core) : base(core)
        {
        }

        public bool SettingsModified { get; private set; }

        public void MarkSettingsAsModified()
        {
            SettingsModified = true;
        }
    }

    /// <summary>
    /// Tells the console's save not to store the marked class as an object of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AdminSaveAttribute : Attribute
    {
        public bool SkipSave { get; set; }
    }

    /// <summary>
    /// Configuration of a contact preprocessor, stored as text by its parent object.
    /// </summary>
    public class BasePreprocessorConfig
    {
        public BasePreprocessorConfig(AdminObject parent)
        {
            Parent = parent;
            Core = parent.Core;
        }

        public BasePreprocessorConfig(AdminCore core)
        {
            Core = core;
        }

        public AdminObject Parent { get; private set; }

        public AdminCore Core { get; private set; }

        /// <summary>
        /// The stored form of the configuration; setting it reads the configuration back.
        /// </summary>
        public string ConfigText
        {
            get { return SerializeToText(); }
            set { DeserializeFromText(value); }
        }

        public virtual void DeserializeFromText(string text)
        {
        }

        protected virtual string SerializeToText()
        {
            return string.Empty;
        }
    }
}
