/*
 * Reflection helpers that copy dictionary values onto matching public properties, and find
 * properties or concrete types marked with attribute T, returning each match as its name, its type
 * and the attribute instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SOLRIZO.Tools
{
    public static class AttributeManager
    {
        /// <summary>
        /// Sets each public property whose name is a key and leaves the others unchanged; returns
        /// the same object. A value of the wrong type makes SetValue throw.
        /// </summary>
        public static T SetProperties<T>(T o, Dictionary<string, object> props)
        {
            foreach(PropertyInfo p in o.GetType().GetProperties())
            {
                if (props.ContainsKey(p.Name))
                {
                    p.SetValue(o, props[p.Name]);
                }
            }
            return o;
        }

        public class AttributeInfo<T>
        {
            public string Name { get; set; }
            public Type Type { get; set; }
            public T Attribute { get; set; }
        }

        /// <summary>
        /// Takes the first T attribute per property, inherited ones included, and drops properties
        /// without one.
        /// </summary>
        public static List<AttributeInfo<T>> GetProperties<T>(Type ownerClass)
        {
           return ownerClass.GetProperties().Select(p => new AttributeInfo<T>()
           {
               Name = p.Name,
               Type = p.PropertyType,
               Attribute = p.GetCustomAttributes(typeof(T), true)
                                 .Select(a => (T)a)
                                 .Where(a => a != null)
                                 .FirstOrDefault()
           }).Where(a => a.Attribute != null).ToList();
        }

        /// <summary>
        /// Scans every loaded assembly for non-abstract classes assignable to ownerClass that carry
        /// T.
        /// </summary>
        public static List<AttributeInfo<T>> GetClasses<T>(Type ownerClass)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(x => x.GetTypes())
                .Where(x => ownerClass.IsAssignableFrom(x) && !x.IsInterface && !x.IsAbstract)
                .Select(x => new { typ = x, attr = x.GetCustomAttributes(typeof(T), true).FirstOrDefault() })
                .Where(x => x.attr != null)
                .Select(x => new AttributeInfo<T>() { Name = x.typ.Name, Type = x.typ, Attribute = (T)x.attr })
                .ToList();
        }
    }
}
