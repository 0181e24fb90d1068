/*
 * Declares two internal marker attributes: an empty embedded marker, and a module-level ref safety
 * rules attribute that stores a version number.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsageAttribute(System.AttributeTargets.Module,
        AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}
