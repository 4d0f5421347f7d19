// Names an assembly whose non-public members this assembly may access at runtime.
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        /// <summary>
        /// The constructor stores nothing; the assembly name is carried only in the attribute's
        /// metadata where it is applied.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
