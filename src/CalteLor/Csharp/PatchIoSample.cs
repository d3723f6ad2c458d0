/*
 * Holds one value-type sample pairing unsigned read and written counts with an idle duration.
 */
using System;

namespace CalteLor.Csharp
{
    internal struct PatchIoSample
    {
        internal ulong Read;
        internal ulong Written;
        internal TimeSpan Idle;
    }
}
