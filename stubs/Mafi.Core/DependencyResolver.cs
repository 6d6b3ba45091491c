// Stand-in for the host game (not the game's code): the dependency container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Mafi
{
    /// <summary>Collects registrations; the game turns it into a DependencyResolver.</summary>
    public partial class DependencyResolverBuilder
    {
        internal readonly List<Type> RegisteredTypes = new List<Type>();
        internal readonly List<object> RegisteredInstances = new List<object>();

        public DependencyRegistrar<T> RegisterDependency<T>() where T : class => new DependencyRegistrar<T>(this);

        public void RegisterInstance(object instance) => RegisteredInstances.Add(instance); // host-only

        public DependencyResolver BuildResolver() => new DependencyResolver(RegisteredTypes, RegisteredInstances); // host-only
    }

    public partial class DependencyRegistrar<T> where T : class
    {
        private readonly DependencyResolverBuilder m_builder;
        internal DependencyRegistrar(DependencyResolverBuilder builder) { m_builder = builder; }
        public DependencyResolverBuilder AsSelf()
        {
            if (!m_builder.RegisteredTypes.Contains(typeof(T))) m_builder.RegisteredTypes.Add(typeof(T));
            return m_builder;
        }
        /// <summary>
        /// This stub adds only the type itself, exactly as AsSelf does, and does not record a
        /// separate entry for each interface as the game's registrar does; Resolve still maps an
        /// interface to this type through FindImplementation's search of the registered types.
        /// </summary>
        public DependencyResolverBuilder AsAllInterfaces() => AsSelf();
    }

    /// <summary>
    /// Builds any concrete class by its widest constructor (one instance per type), maps a host
    /// interface or abstract class to its one implementation, and returns registered instances.
    /// </summary>
    public partial class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();
        private readonly List<object> m_registeredInstances;
        private readonly List<Type> m_registeredTypes;
        private readonly HashSet<Type> m_inProgress = new HashSet<Type>();

        internal DependencyResolver(List<Type> types, List<object> instances)
        {
            m_registeredTypes = new List<Type>(types);
            m_registeredInstances = new List<object>(instances);
            m_instances[typeof(DependencyResolver)] = this;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (m_instances.TryGetValue(type, out var existing)) return existing;
            foreach (var inst in m_registeredInstances)
                if (type.IsInstanceOfType(inst)) { m_instances[type] = inst; return inst; }
            Type concrete = type.IsAbstract || type.IsInterface ? FindImplementation(type) : type;
            if (concrete != type)
            {
                var impl = Resolve(concrete);
                m_instances[type] = impl;
                return impl;
            }
            var created = Construct(concrete);
            m_instances[type] = created;
            return created;
        }

        public bool TryResolve<T>(out T value)
        {
            try { value = Resolve<T>(); return true; }
            catch (Exception) { value = default!; return false; }
        }

        /// <summary>Every instance created or registered so far.</summary>
        public IEnumerable<object> AllResolvedInstances => m_instances.Values.Distinct(); // host-only

        private object Construct(Type type)
        {
            if (type.IsGenericTypeDefinition || type.IsAbstract || type.IsInterface)
                throw new InvalidOperationException("Cannot construct " + type.FullName);
            if (!m_inProgress.Add(type))
                throw new InvalidOperationException("Dependency cycle while building " + type.FullName);
            try
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var ctors = type.GetConstructors(flags);
                var ctor = ctors.Where(c => c.IsPublic).OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                           ?? ctors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
                if (ctor == null)
                {
                    if (type.IsValueType) return Activator.CreateInstance(type)!;
                    throw new InvalidOperationException("No constructor on " + type.FullName);
                }
                var args = ctor.GetParameters().Select(ResolveParameter).ToArray();
                return ctor.Invoke(args);
            }
            finally { m_inProgress.Remove(type); }
        }

        private object? ResolveParameter(ParameterInfo p)
        {
            var t = p.ParameterType;
            if (t.IsValueType || t == typeof(string) || typeof(Delegate).IsAssignableFrom(t))
                return p.HasDefaultValue ? p.DefaultValue : (t.IsValueType ? Activator.CreateInstance(t) : null);
            return Resolve(t);
        }

        private Type FindImplementation(Type type)
        {
            var candidates = new List<Type>();
            foreach (var t in m_registeredTypes)
                if (!t.IsAbstract && type.IsAssignableFrom(t)) candidates.Add(t);
            if (candidates.Count == 0)
            {
                foreach (var asm in HostAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray()!; }
                    foreach (var t in types)
                        if (t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && type.IsAssignableFrom(t))
                            candidates.Add(t);
                }
            }
            if (candidates.Count != 1)
                throw new InvalidOperationException($"Expected one implementation of {type.FullName}, found {candidates.Count}.");
            return candidates[0];
        }

        private static IEnumerable<Assembly> HostAssemblies()
        {
            foreach (var name in new[] { "Mafi.Core", "Mafi.Unity" })
            {
                Assembly? asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (asm == null)
                {
                    try { asm = Assembly.Load(new AssemblyName(name)); } catch (Exception) { asm = null; }
                }
                if (asm != null) yield return asm;
            }
        }
    }
}
