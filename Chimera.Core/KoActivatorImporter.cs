using System;
using System.Collections.Generic;
using System.Reflection;

namespace Chimera.Core
{
    /// <summary>
    /// How a class may be imported
    /// </summary>
    [Flags]
    public enum ImportFlags
    {
        None = 0,
        /// <summary>
        /// An importer may create an instance of the class
        /// </summary>
        Import = 1 << 0,
        /// <summary>
        /// Instances are handed over by their host (e.g. components in a scene) instead of being created
        /// </summary>
        DelegateExport = 1 << 1,
    }

    /// <summary>
    /// Limits how a class may be imported, and by which systems. A class without it may be imported by every system
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ImportPermissionsAttribute : Attribute
    {
        public readonly ImportFlags flags;
        public readonly Type[] systems;

        /// <param name="flags">The ways the class may be imported</param>
        /// <param name="systems">The systems allowed to import it; none means every system</param>
        public ImportPermissionsAttribute(ImportFlags flags, params Type[] systems)
        {
            this.flags = flags;
            this.systems = systems;
        }

        public static bool CanSystemImportClass(Type systemType, Type classType, ImportFlags requestedFlags)
        {
            var permissions = classType.GetCustomAttribute<ImportPermissionsAttribute>(false);
            if (permissions == null)
            {
                return true;
            }

            if ((permissions.flags & requestedFlags) == 0)
            {
                return false;
            }

            if (permissions.systems.Length == 0)
            {
                return true;
            }

            foreach (var system in permissions.systems)
            {
                if (system.IsAssignableFrom(systemType))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Creates an instance of every loaded class of a given type that the calling system may import
    /// </summary>
    public class KoActivatorImporter
    {
        public virtual List<T> ImportAll<T>(Type callingType)
        {
            var imported = new List<T>();

            foreach (var type in KoReflectionTools.GetAllLoadedTypes())
            {
                if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(T).IsAssignableFrom(type)
                    && type.GetConstructor(Type.EmptyTypes) != null
                    && ImportPermissionsAttribute.CanSystemImportClass(callingType, type, ImportFlags.Import))
                {
                    imported.Add((T)Activator.CreateInstance(type));
                }
            }

            return imported;
        }
    }

    public static class KoInstanceImporter
    {
        /// <summary>
        /// The importer the SDK's systems use to find their implementations
        /// </summary>
        public static KoActivatorImporter defaultActivator = new KoActivatorImporter();
    }
}
