/*
 * Declares attributes that the compiler's nullable and constant-argument analysis recognizes by
 * their namespace and names, for use on parameters and methods. Each class is sealed, is not
 * inherited by overriding members, is excluded from coverage, and holds at most the values it is
 * given.
 */
namespace System.Diagnostics.CodeAnalysis
{
#pragma warning disable CA1810

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    sealed class MaybeNullWhenAttribute(bool returnValue) : Attribute
    {
        public bool ReturnValue { get; } = returnValue;
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    sealed class DoesNotReturnIfAttribute(bool parameterValue) : Attribute
    {
        public bool ParameterValue { get; } = parameterValue;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    sealed class DoesNotReturnAttribute : Attribute
    {
        public DoesNotReturnAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    sealed class ConstantExpectedAttribute : Attribute
    {
        /// <summary>
        /// Min and Max are untyped objects, so a bound of any constant type can be given; nothing
        /// here checks them against each other.
        /// </summary>
        public object Min { get; set; }
        public object Max { get; set; }
        public ConstantExpectedAttribute() { }
    }

#pragma warning restore CA1810
}
