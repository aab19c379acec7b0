/*
 * Declares a sealed attribute with no members that can be applied only to methods.
 */
namespace draroTec
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : System.Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute() { }
    }
}
