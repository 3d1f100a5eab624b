using CommonServiceLocator;
using Prism.Ioc;
using System;
using System.Collections.Generic;

namespace AlreDor.Services
{
    /// <summary>
    /// Hands CommonServiceLocator's requests to the Prism container, so the view models that ask
    /// ServiceLocator.Current get the services that App.RegisterServices registered.
    /// </summary>
    public class ContainerServiceLocator : ServiceLocatorImplBase
    {
        private readonly IContainerProvider Container;

        public ContainerServiceLocator(IContainerProvider container)
        {
            Container = container;
        }

        /// <summary>
        /// The program registers its services without names, so the key plays no part.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key)
        {
            return Container.Resolve(serviceType);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            yield return Container.Resolve(serviceType);
        }
    }
}
