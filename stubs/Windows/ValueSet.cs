// Stand-in for the Windows Runtime type Windows.Foundation.Collections.ValueSet, which needs Windows itself.
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// A set of named values, as sent over an app-service connection.
    /// </summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
