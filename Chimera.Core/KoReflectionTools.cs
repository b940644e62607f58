using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Chimera.Core
{
    /// <summary>
    /// Looks up types across every loaded assembly
    /// </summary>
    public static class KoReflectionTools
    {
        /// <summary>
        /// Finds a type by its full name in any loaded assembly. Null when the name is null or unknown
        /// </summary>
        public static Type GetTypeByName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        public static IEnumerable<Type> GetAllLoadedTypes()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(type => type != null).ToArray();
                }

                foreach (var type in types)
                {
                    yield return type;
                }
            }
        }
    }
}
