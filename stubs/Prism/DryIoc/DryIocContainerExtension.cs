// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;

namespace Prism.DryIoc
{
    /// <summary>Prism's view of a DryIoc container.</summary>
    public class DryIocContainerExtension : Prism.Ioc.IContainerExtension
    {
        public DryIocContainerExtension()
            : this(new global::DryIoc.Container())
        {
        }

        public DryIocContainerExtension(global::DryIoc.IContainer container)
        {
            Instance = container;
        }

        public global::DryIoc.IContainer Instance { get; }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type);
        }
    }

    public static class PrismIocExtensions
    {
        /// <summary>The DryIoc container behind a provider made by DryIocContainerExtension.</summary>
        public static global::DryIoc.IContainer GetContainer(this Prism.Ioc.IContainerProvider containerProvider)
        {
            return ((DryIocContainerExtension)containerProvider).Instance;
        }
    }
}
