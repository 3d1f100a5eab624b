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

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return key == null ? Container.Resolve(serviceType) : Container.Resolve(serviceType, key);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            yield return Container.Resolve(serviceType);
        }
    }
}
