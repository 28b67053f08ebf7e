using System;
using System.Collections.Generic;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// Marks a generator for SignalFactory with its display name; SignalFactory fills Params from
    /// the generator's [SignalGenParam] properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SignalGenAttribute : Attribute
    {
        public string Name { get; set; }

        public List<SignalGenParamAttribute> Params { get; } = new List<SignalGenParamAttribute>();

        public SignalGenAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// A generator parameter with its unit ("dB", "Hz", "deg"; "in" marks a signal input).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SignalGenParamAttribute : Attribute
    {
        public string Name { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// The value chosen for the parameter (SignalFactory starts it at the generator's default).
        /// </summary>
        public double Value { get; set; }

        public SignalGenParamAttribute(string name, string unit)
        {
            Name = name;
            Unit = unit;
        }
    }
}
