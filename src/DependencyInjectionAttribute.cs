using System;

namespace SelveNor
{
    /// <summary>
    /// Marks a property that ClassFactory fills when the property's type is registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DependencyInjectionAttribute : Attribute
    {
    }
}
