using System;

namespace SA01.Annotations {
    /// <summary>
    /// Specifies what is considered to be used implicitly for the marked symbol.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Indicates implicit assignment or call via reflection to the tagged entity.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment to the tagged entity.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature. 
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marked 
    /// with <see cref="ImplicitUseKindFlags"/> or <see cref="ImplicitUseKindFlags"/>.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary>
        /// Default refers to Itself, so both equal 1.
        /// </summary>
        Default = Itself,
        Itself = 1,

        /// <summary>Members of entity marked with attribute are considered used.</summary>
        Members = 2,

        /// <summary> Entity marked with attribute and all its members considered used.</summary>
        WithMembers = Itself | Members
    }
}
