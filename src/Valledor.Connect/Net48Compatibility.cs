#if NETFRAMEWORK
// net48 only: the members that Polyfill leaves missing for the program, under the names it calls.
using System.Runtime.CompilerServices;

namespace System.Collections.Generic
{
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}
#endif
