namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// An internal attribute for modules that carries one integer version, set once by its
    /// constructor.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Module,
        AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Read-only and set only by the constructor.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
