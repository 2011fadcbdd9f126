using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// Service registry: one instance or one factory per type, and named getters.
    /// </summary>
    public static class DiContainer
    {
        private static readonly ConcurrentDictionary<Type, Func<object>> activators = new ConcurrentDictionary<Type, Func<object>>();
        private static readonly ConcurrentDictionary<string, Func<object>> getters = new ConcurrentDictionary<string, Func<object>>();

        public static void SetInstance<T>(T instance)
        {
            activators[typeof(T)] = () => instance;
        }

        public static void SetActivator<T>(Func<T> activator)
        {
            activators[typeof(T)] = () => activator();
        }

        /// <summary>
        /// Returns the registered instance, or a new one from the factory; default when nothing is
        /// registered.
        /// </summary>
        public static T Resolve<T>()
        {
            return activators.TryGetValue(typeof(T), out var activator) ? (T)activator() : default(T);
        }

        public static void SetGetter(string name, Func<object> getter)
        {
            getters[name] = getter;
        }

        public static object GetValue(string name)
        {
            return getters.TryGetValue(name, out var getter) ? getter() : null;
        }

        /// <summary>
        /// Reads the classes of an assembly marked with [Export(typeof(T))].
        /// </summary>
        public static ExportedTypes GetExportedTypes(Assembly assembly)
        {
            var exportedTypes = new ExportedTypes();
            foreach (var type in assembly.GetTypes())
            {
                foreach (var export in type.GetCustomAttributes<ExportAttribute>())
                    exportedTypes[export.ContractType] = type;
            }
            return exportedTypes;
        }

        /// <summary>
        /// Registers for T the instance of the class exported for T, shared by all the types that
        /// class exports.
        /// </summary>
        public static void Register<T>(ExportedTypes exportedTypes)
        {
            if (exportedTypes.TryGetValue(typeof(T), out var type))
                SetInstance((T)exportedTypes.Instances.GetOrAdd(type, Activator.CreateInstance));
        }

        public class ExportedTypes : Dictionary<Type, Type>
        {
            internal ConcurrentDictionary<Type, object> Instances { get; } = new ConcurrentDictionary<Type, object>();
        }

        [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
        public class ExportAttribute : Attribute
        {
            public ExportAttribute(Type contractType)
            {
                ContractType = contractType;
            }

            public Type ContractType { get; }
        }
    }
}
