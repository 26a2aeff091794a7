/*
 * Declares two attributes for classes, each inherited by subclasses and allowed once per class;
 * the second carries a Type, exposed read-only through SupportedType.
 */
using System;

namespace Styx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class GeneralSerializerAttribute : Attribute
    {
        public GeneralSerializerAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class TypeSerializerAttribute : Attribute
    {
        private readonly Type _type;
        /// <summary>
        /// Stores the argument as passed; SupportedType returns it unchanged.
        /// </summary>
        public TypeSerializerAttribute(Type type)
        {
            _type = type;
        }

        public Type SupportedType
        {
            get { return _type; }
        }
    }
}
