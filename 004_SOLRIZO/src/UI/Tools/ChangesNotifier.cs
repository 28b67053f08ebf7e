using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace SOLRIZO.UI.Tools
{
    /// <summary>
    /// Base of every settings model: property change notification, and ChildPropertyChanged with
    /// the parent's property name when an object held in a property changes.
    /// </summary>
    public class ChangesNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangedEventHandler ChildPropertyChanged;

        private string _Name;
        public string Name { get => _Name; set => SetField(ref _Name, value); }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnInputChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value really changes; returns whether
        /// it did.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public virtual void OnChildPropertyChanged(string propertyName)
        {
            ChildPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly Dictionary<string, Tuple<INotifyPropertyChanged, PropertyChangedEventHandler>> children = new Dictionary<string, Tuple<INotifyPropertyChanged, PropertyChangedEventHandler>>();

        private IEnumerable<PropertyInfo> PropertiesOf(Type type)
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && type.IsAssignableFrom(p.PropertyType));
        }

        /// <summary>
        /// Hooks every property that notifies, so its change calls OnChildPropertyChanged with the
        /// property's name. Safe to repeat: the previous hooks are removed first.
        /// </summary>
        public void SubscribeToChildren()
        {
            foreach (var child in children.Values)
                child.Item1.PropertyChanged -= child.Item2;
            children.Clear();
            foreach (PropertyInfo property in PropertiesOf(typeof(INotifyPropertyChanged)))
            {
                var child = property.GetValue(this) as INotifyPropertyChanged;
                if (child == null || ReferenceEquals(child, this)) continue;
                string name = property.Name;
                PropertyChangedEventHandler handler = (s, e) => OnChildPropertyChanged(name);
                child.PropertyChanged += handler;
                children[name] = Tuple.Create(child, handler);
            }
        }

        [ThreadStatic]
        private static HashSet<ChangesNotifier> visited;

        /// <summary>
        /// Called after loading (XMLIO.Load); passes the call on to every child ChangesNotifier
        /// once.
        /// </summary>
        public virtual void Deserialized()
        {
            bool root = visited == null;
            if (root) visited = new HashSet<ChangesNotifier>();
            try
            {
                if (!visited.Add(this)) return;
                foreach (PropertyInfo property in PropertiesOf(typeof(ChangesNotifier)))
                {
                    if (property.GetCustomAttribute<XmlIgnoreAttribute>() != null) continue;
                    var child = property.GetValue(this) as ChangesNotifier;
                    if (child != null && !visited.Contains(child)) child.Deserialized();
                }
            }
            finally
            {
                if (root) visited = null;
            }
        }
    }
}
