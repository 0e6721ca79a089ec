// Stand-in for the installation's DreamShield object models (see README): objects and collections
// built over data entries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DreamShield.Data.Collections;

namespace DreamShield.Data.Models
{
    /// <summary>
    /// An object kept in a data entry.
    /// </summary>
    public class CustomDbObject
    {
        public CustomDbObject(IDataEntry key, Dictionary<string, object> parameters)
        {
            Key = key;
        }

        public virtual IDataEntry Key { get; private set; }
    }

    /// <summary>
    /// An object whose Delete removes its entry.
    /// </summary>
    public class DeletableCustomDbObject : CustomDbObject
    {
        private bool deleted;

        public DeletableCustomDbObject(IDataEntry key, Dictionary<string, object> parameters) : base(key, parameters) { }

        public virtual bool Deleted { get { return deleted; } }

        /// <summary>
        /// Raises the entry's OnBeforeDelete and removes it.
        /// </summary>
        public virtual void Delete()
        {
            ((DataEntry)Key).Delete();
            deleted = true;
        }
    }

    /// <summary>
    /// Objects over the children of an entry, keyed by K; one object per child.
    /// </summary>
    public abstract class CustomDbObjectCollection<K, T> where T : class
    {
        private readonly Dictionary<IDataEntry, T> objects = new Dictionary<IDataEntry, T>();

        public CustomDbObjectCollection(IDataEntry key) { Key = key; }

        public virtual IDataEntry Key { get; private set; }

        /// <summary>
        /// The child under key, created when missing.
        /// </summary>
        public virtual T this[K key] { get { return GetChild(key); } }

        public virtual T GetChild(K key) { return Get(Key.Child(KeyToString(key))); }

        public virtual bool ChildExists(K key) { return Key.ChildExists(KeyToString(key)); }

        public virtual K[] ChildNames { get { return Key.ChildNames.Select(n => StringToKey(n)).ToArray(); } }

        public virtual T[] Childs { get { return Key.ChildNames.Select(n => Get(Key.Child(n))).ToArray(); } }

        public virtual int ChildCount { get { return Key.ChildNames.Length; } }

        public virtual void Clear()
        {
            foreach (string n in Key.ChildNames) ((DataEntry)Key.Child(n)).Delete();
            objects.Clear();
        }

        private T Get(IDataEntry child)
        {
            T o;
            if (!objects.TryGetValue(child, out o)) objects[child] = o = protectedGetChild(child);
            return o;
        }

        protected abstract T protectedGetChild(IDataEntry child);
        protected abstract NotCaseSensitiveString KeyToString(K key);
        protected abstract K StringToKey(NotCaseSensitiveString value);
    }

    /// <summary>
    /// Objects over the children of an entry, keyed by name.
    /// </summary>
    public abstract class GenericDbObjectCollection<T> : CustomDbObjectCollection<string, T> where T : class
    {
        public GenericDbObjectCollection(IDataEntry key) : base(key) { }

        protected override NotCaseSensitiveString KeyToString(string key) { return key; }
        protected override string StringToKey(NotCaseSensitiveString value) { return value; }
    }
}

namespace DreamShield.Data.Models.Generated
{
    /// <summary>
    /// Keeps a property out of the entry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DSSerializableIgnoreAttribute : Attribute { }

    /// <summary>
    /// An object whose properties are stored in fields of its entry, by property name. An object
    /// built on an entry that holds stored values reads them back.
    /// </summary>
    public abstract class SerializableDbObjectAttributed
    {
        public SerializableDbObjectAttributed(IDataEntry key)
        {
            Key = key;
            foreach (PropertyInfo p in SerializedProperties)
                if (key.FieldExists(p.Name))
                    p.SetValue(this, ValueText.FromText(key[p.Name].Value, p.PropertyType), null);
        }

        public virtual IDataEntry Key { get; private set; }

        /// <summary>
        /// When false, no property is stored.
        /// </summary>
        protected virtual bool SerializePropertiesByDefault { get { return false; } }

        /// <summary>
        /// The public read-write properties, less those marked DSSerializableIgnore.
        /// </summary>
        protected IEnumerable<PropertyInfo> SerializedProperties
        {
            get
            {
                if (!SerializePropertiesByDefault) return new PropertyInfo[0];
                return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                        && !p.IsDefined(typeof(DSSerializableIgnoreAttribute), true));
            }
        }

        /// <summary>
        /// Stores the named property's value in the entry.
        /// </summary>
        protected void Save(string propertyName)
        {
            Key[propertyName].Value = ValueText.ToText(GetType().GetProperty(propertyName).GetValue(this, null));
        }
    }

    /// <summary>
    /// A stored object that copies its stored properties to another.
    /// </summary>
    public abstract class SerializableDbObjectAttributed_CopyEnabled<T> : SerializableDbObjectAttributed where T : SerializableDbObjectAttributed_CopyEnabled<T>
    {
        public SerializableDbObjectAttributed_CopyEnabled(IDataEntry key) : base(key) { }

        public virtual void CopyTo(T target)
        {
            foreach (PropertyInfo p in SerializedProperties)
                p.SetValue(target, p.GetValue(this, null), null);
        }
    }
}
