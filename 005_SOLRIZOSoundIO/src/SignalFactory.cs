using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SOLRIZO.Tools;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public class SignalFactory
    {
        /// <summary>
        /// The one factory, shared by the generator view and the Dummy recorder.
        /// </summary>
        public static SignalFactory Instance { get; } = new SignalFactory();

        /// <summary>
        /// Constructor is private, so the factory is only built from inside this class; it fills
        /// the generator list once from SignalGen subclasses that carry a SignalGenAttribute.
        /// </summary>
        SignalFactory()
        {
            // Create generator description list
            Generators.Clear();
            AttributeManager
                .GetClasses<SignalGenAttribute>(typeof(SignalGen))
                .Where(a => a.Attribute != null)
                .Select(a =>
                {
                    // Keyed by the display name that Generators show; duplicate names make
                    // Dictionary.Add throw, so each attributed class needs a unique name.
                    var gen = a.Attribute;
                    genTypes.Add(gen.Name, a.Type);
                    // Each parameter starts at the value a default-built generator holds.
                    var defaults = Activator.CreateInstance(a.Type);
                    // Params is cleared before refilling, so a cached attribute instance never
                    // ends up with a doubled parameter list.
                    gen.Params.Clear();
                    AttributeManager
                        .GetProperties<SignalGenParamAttribute>(a.Type)
                        .ForEach(b =>
                        {
                            b.Attribute.Value = Convert.ToDouble(a.Type.GetProperty(b.Name).GetValue(defaults));
                            gen.Params.Add(b.Attribute);
                        });
                    return gen;
                })
                .ToList()
                .ForEach(a => Generators.Add(a));
            Selected = Generators.FirstOrDefault();
        }

        /// <summary>
        /// Returns null for an unknown name rather than throwing; callers must check the result.
        /// </summary>
        public SignalGen Get(string genName, Dictionary<string, double> genParams)
        {
            if (genTypes.ContainsKey(genName))
            {
                SignalGen gen = (SignalGen)Activator.CreateInstance(genTypes[genName]);
                // Parameter values are passed as objects keyed by property name, so keys must
                // match the parameter property names.
                AttributeManager.SetProperties(gen, genParams.ToDictionary(a => a.Key, a => (object)a.Value));
                return gen;
            }
            else
            {
                return null;
            }
        }

        public ObservableCollection<SignalGenAttribute> Generators { get; } = new ObservableCollection<SignalGenAttribute>();

        /// <summary>
        /// The generator the Dummy recorder's "Generator" device plays, with its Params' values.
        /// </summary>
        public SignalGenAttribute Selected { get; set; }
        Dictionary<string, Type> genTypes = new Dictionary<string, Type>();
    }
}
