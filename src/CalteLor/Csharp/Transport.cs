/*
 * Delegate shape for producing a Transfer from a long offset, with cancellation support.
 */
using System.Threading;

namespace CalteLor.Csharp
{
    internal delegate Transfer Transport(long offset, CancellationToken token);
}
