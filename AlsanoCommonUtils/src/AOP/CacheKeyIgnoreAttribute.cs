using System;

namespace Alsano.CommonUtils.AOP {
    /// <summary>
    /// Excludes one method parameter from CacheAttribute keys. Every ignored
    /// parameter must explain why it is non-semantic, such as a diagnostic correlation ID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public sealed class CacheKeyIgnoreAttribute : Attribute {
        public CacheKeyIgnoreAttribute(string reason) {
            // A reason is required when the attribute is constructed, so an exclusion cannot be
            // made without one; whitespace-only text is rejected.
            if (String.IsNullOrWhiteSpace(reason)) {
                throw new ArgumentException("Explain why this parameter does not affect cache equivalence.", nameof(reason));
            }

            Reason = reason;
        }

        public string Reason { get; }
    }
}
