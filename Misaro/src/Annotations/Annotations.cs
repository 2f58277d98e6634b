using System;

namespace Misaro.Annotations
{
    /// <summary>
    /// Indicates implicit assignment or usage of the marked symbol
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Equals 1 | 2 | 4 = 7; InstantiatedNoFixedConstructorSignature (8) is not included.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Only entity marked with attribute is used.</summary>
        Access = 1,

        /// <summary>Indicates implicit assignment to a member.</summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>Indicates implicit instantiation of a type.</summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Equals Itself, 1. Enum members may refer to members declared after them.
        /// </summary>
        Default = Itself,
        Itself = 1,

        /// <summary>
        /// Члены использованы неявно, но тип должен быть проанализирован.  Это подразумевает [Itself].
        /// </summary>
        Members = 2,

        /// <summary>
        /// Члены и неявное использование анализируется.  Это подразумевает [Itself] и [Members].
        /// </summary>
        WithMembers = Itself | Members,
    }

    /// <summary>
    /// Explicit values 0 to 3 keep the numeric meaning fixed if members are reordered.
    /// </summary>
    public enum AssertionConditionType { IS_TRUE = 0, IS_FALSE = 1, IS_NULL = 2, IS_NOT_NULL = 3 }

    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>Specifies that the access type is unknown (not defined)</summary>
        None = 0,
        /// <summary>Specifies that it is only read access</summary>
        Read = 1,
        /// <summary>Specifies that it is only modify (Replace, Add, Remove, etc.) access</summary>
        ModifyExistingContent = 2,
        /// <summary>Specifies that it is only update access</summary>
        UpdatedContent = ModifyExistingContent | 4
    }

    /// <summary>
    /// Indicates that the method is contained in a type that implements
    /// System.ComponentModel.INotifyPropertyChanged interface and this method
    /// is used to notify that some property value changed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute() { }
    }
}
