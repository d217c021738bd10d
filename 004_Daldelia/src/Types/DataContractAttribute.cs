/*
 * Declares two empty attribute classes that the types in this namespace apply as markers.
 */
using System;

namespace Daldelia.Types
{
    public sealed class DataContractAttribute : Attribute
    {
    }

    public sealed class DataMemberAttribute : Attribute
    {
    }
}
