using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Calls a member of a type in an assembly that is loaded at run time.
    /// </summary>
    public static class DynamicInvoke
    {
        /// <summary>
        /// Loads the assembly (a file path, or a name found beside the program or in the GAC), finds the type and
        /// calls the member on the instance (instanceCall) or the type: a method of that name
        /// taking args (accessors such as set_X included), else a property or field. Returns
        /// what it returns; an exception of the member is thrown as it is.
        /// </summary>
        public static object Invoke(string assembly, string typeName, string member, object[] args = null, object instance = null, bool instanceCall = false, bool nonPublic = false)
        {
#pragma warning disable 618 // the GAC is searched by a partial name only through LoadWithPartialName
            Assembly asm = File.Exists(assembly) ? Assembly.LoadFrom(assembly) : Assembly.LoadWithPartialName(assembly) ?? Assembly.Load(assembly);
#pragma warning restore 618
            Type type = asm.GetType(typeName, true);
            BindingFlags flags = BindingFlags.Public | (instanceCall ? BindingFlags.Instance : BindingFlags.Static) | (nonPublic ? BindingFlags.NonPublic : 0);
            object target = instanceCall ? instance : null;
            int count = args == null ? 0 : args.Length;
            try
            {
                MethodInfo method = type.GetMethods(flags).FirstOrDefault(m => m.Name == member && m.GetParameters().Length == count);
                if (method != null)
                {
                    return method.Invoke(target, args);
                }
                PropertyInfo property = type.GetProperty(member, flags);
                if (property != null)
                {
                    return property.GetValue(target, null);
                }
                FieldInfo field = type.GetField(member, flags);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            throw new MissingMemberException(typeName, member);
        }
    }
}
