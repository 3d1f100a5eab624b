// Stand-in for the DryIoc container, which no registry here serves: only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DryIoc
{
    /// <summary>A container: services registered by type, made by constructor injection.</summary>
    public interface IContainer : IDisposable
    {
        void Register<TService, TImplementation>(IReuse reuse = null) where TImplementation : TService;

        object Resolve(Type serviceType);
    }

    /// <summary>How long a made service lives.</summary>
    public interface IReuse
    {
    }

    public static class Reuse
    {
        /// <summary>One instance for the container's life.</summary>
        public static readonly IReuse Singleton = new SingletonReuse();

        /// <summary>A new instance on each resolve.</summary>
        public static readonly IReuse Transient = new TransientReuse();

        private sealed class SingletonReuse : IReuse { }

        private sealed class TransientReuse : IReuse { }
    }

    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message) : base(message) { }
    }

    public class Container : IContainer
    {
        private class Registration
        {
            public Type ImplementationType;
            public IReuse Reuse;
            public object Instance;
        }

        private readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();
        private readonly object sync = new object();

        /// <summary>Registers TImplementation for TService; a later registration replaces an earlier one.</summary>
        public void Register<TService, TImplementation>(IReuse reuse = null) where TImplementation : TService
        {
            // A second registration for the same service replaces the first one here, whereas
            // DryIoc by default keeps both and then throws when the service is resolved, because
            // it has more than one default registration.
            lock (sync)
                registrations[typeof(TService)] = new Registration { ImplementationType = typeof(TImplementation), Reuse = reuse ?? Reuse.Transient };
        }

        public object Resolve(Type serviceType)
        {
            lock (sync)
                return Resolve(serviceType, new Stack<Type>());
        }

        private object Resolve(Type serviceType, Stack<Type> resolving)
        {
            if (!registrations.TryGetValue(serviceType, out var registration))
                throw new ContainerException("Unable to resolve " + serviceType + ": it is not registered.");
            if (registration.Instance != null)
                return registration.Instance;
            if (resolving.Contains(serviceType))
                throw new ContainerException("Unable to resolve " + serviceType + ": it depends on itself.");

            resolving.Push(serviceType);
            // The constructor with the most parameters that can all be resolved is used.
            var constructor = registration.ImplementationType.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => registrations.ContainsKey(p.ParameterType)));
            // This stub picks the constructor with the most parameters that can all be resolved,
            // whereas DryIoc by default expects the implementation to have a single public
            // constructor and throws otherwise.
            if (constructor == null)
                throw new ContainerException("Unable to resolve " + serviceType + ": " + registration.ImplementationType + " has no constructor whose parameters are all registered.");
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType, resolving)).ToArray();
            var instance = constructor.Invoke(arguments);
            resolving.Pop();

            if (registration.Reuse == Reuse.Singleton)
                registration.Instance = instance;
            return instance;
        }

        public void Dispose()
        {
            lock (sync)
            {
                foreach (var registration in registrations.Values)
                    (registration.Instance as IDisposable)?.Dispose();
                registrations.Clear();
            }
        }
    }
}
