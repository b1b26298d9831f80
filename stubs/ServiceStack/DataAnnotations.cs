// Stand-in of ServiceStack.DataAnnotations (ServiceStack is not served here): the table attributes
// that the OrmLite stand-in reads.
using System;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute() { }
        public IndexAttribute(bool unique) { Unique = unique; }
        public bool Unique { get; set; }
    }
}
