using System.Runtime.CompilerServices;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Names the calling method for exception sources and task logs ("Namespace.Type.Method").
    /// </summary>
    internal static class ObjectExtensions
    {
        public static string GetMethodName(this object source, [CallerMemberName] string methodName = null)
        {
            return source.GetType().FullName + "." + methodName;
        }
    }
}
