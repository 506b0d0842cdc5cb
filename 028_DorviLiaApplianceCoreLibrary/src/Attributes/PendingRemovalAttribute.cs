/*
 * Marks a class, method or property, at most once per target, with an optional message kept
 * read-only in Message.
 */
namespace DorviLia.Appliance.Core.Library.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false)]
    public class PendingRemovalAttribute : Attribute
    {
        public PendingRemovalAttribute(string message = "")
        {
            Message = message;
        }

        public string Message { get; }
    }
}
