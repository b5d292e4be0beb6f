using System;

namespace ObveRa.Core
{
    // Stacking, not multi-value: each system a view needs is one directive, so a
    // view's full dependency declaration is its list of attributes.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireSystemAttribute : Attribute
    {
        public string SystemId { get; }
        public Type SystemType { get; }
        /// <summary>
        /// Set as a named argument, e.g. [RequireSystem(typeof(X), Optional = true)].
        /// </summary>
        public bool Optional { get; set; }

        /// <summary>
        /// Each constructor sets one of SystemType and SystemId; the other stays null.
        /// </summary>
        public RequireSystemAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public RequireSystemAttribute(string systemId)
        {
            SystemId = systemId;
        }
    }
}
