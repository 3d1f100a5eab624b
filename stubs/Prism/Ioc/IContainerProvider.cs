// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;

namespace Prism.Ioc
{
    /// <summary>Gives out the services registered in a container.</summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    /// <summary>A container wrapped for Prism: the program's one container.</summary>
    public interface IContainerExtension : IContainerProvider
    {
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }
}
