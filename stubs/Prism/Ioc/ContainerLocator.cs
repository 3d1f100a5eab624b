// Stand-in for the Prism library, which no registry here serves: only the members this program calls.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// Holds the program's container: set once with a factory at start-up, made on first use of
    /// Container.
    /// </summary>
    public static class ContainerLocator
    {
        private static Lazy<IContainerExtension> lazyContainer;

        public static IContainerProvider Container => lazyContainer?.Value;

        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            lazyContainer = new Lazy<IContainerExtension>(factory);
        }
    }
}
