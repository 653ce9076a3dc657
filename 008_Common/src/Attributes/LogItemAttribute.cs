/*
 * Marker attribute with no data, allowed once per property and inherited by overriding properties.
 */
using System;

namespace Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class LogItemAttribute: Attribute
    {
        public LogItemAttribute()
        {
        }
    }
}
