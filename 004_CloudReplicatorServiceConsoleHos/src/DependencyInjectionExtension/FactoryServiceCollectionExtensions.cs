/*
 * Lets callers register several implementations of one service type under string keys and resolve
 * them later by key. AddByName starts a ServicesByNameBuilder, and Add calls fill its name-to-type
 * dictionary. Build then registers an IServiceByNameFactory whose instances read that dictionary
 * and ask the container for the mapped type. Build should come after the Add calls it needs to
 * see. Every factory instance holds the builder's own dictionary, not a copy, so all of them share
 * it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudReplicatorServiceConsoleHost.DependencyInjectionExtension
{
    public static class FactoryServiceCollectionExtensions
    {
        public static ServicesByNameBuilder<TService> AddByName<TService>(
            this IServiceCollection services)
        {
            return new ServicesByNameBuilder<TService>(services);
        }
    }

    internal class ServiceByNameFactory<TService> : IServiceByNameFactory<TService>
    {
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Keys are registration names and values are the implementation types that are resolved on
        /// demand.
        /// </summary>
        private readonly IDictionary<string, Type> registrations;

        public ServiceByNameFactory(IServiceProvider serviceProvider, IDictionary<string, Type> registrations)
        {
            this.serviceProvider = serviceProvider;
            this.registrations = registrations;
        }

        public TService GetServiceByName(string name)
        {
            Type serviceType;
            // An unknown name throws instead of returning a default, so callers can call
            // CheckIfNameExists first to avoid the exception.
            if (!registrations.TryGetValue(name, out serviceType))
            {
                throw new ArgumentException("No service is registered for given name");
            }
            // The mapped type is resolved from the container, so it must also be registered there
            // on its own; if it is not, GetService yields null.
            return (TService) serviceProvider.GetService(serviceType);
        }

        public bool CheckIfNameExists(string name)
        {
            Type serviceType;
            if (!registrations.TryGetValue(name, out serviceType))
            {
                return false;
            }
            return true;
        }

        public List<string> GetAllNames()
        {
            return registrations.Keys.ToList();
        }
    }

    public class ServicesByNameBuilder<TService>
    {
        private readonly IServiceCollection services;
        private readonly IDictionary<string, Type> registrations = new Dictionary<string, Type>();

        internal ServicesByNameBuilder(IServiceCollection services)
        {
            this.services = services;
        }

        public ServicesByNameBuilder<TService> Add(string name, Type implemtnationType)
        {
            // The first registration for a name wins, and a later Add with the same name is
            // ignored without any error.
            if (!registrations.Keys.Contains(name))
                registrations.Add(name, implemtnationType);
            return this;
        }

        public ServicesByNameBuilder<TService> Add<TImplementation>(string name) where TImplementation : TService
        {
            // The stored key is the service type's name followed by the given name. For example,
            // TService IReplicator with name "Primary" gives "IReplicatorPrimary", so lookups must
            // use the combined key.
            var regName = typeof(TService).Name + name;
            return Add(regName, typeof(TImplementation));
        }

        public void Build(AddServiceTypesEnum addingMethod)
        {
            var registrations = this.registrations;
            switch (addingMethod)
            {
                case AddServiceTypesEnum.AddScoped:
                    services.AddScoped<IServiceByNameFactory<TService>>(s => new ServiceByNameFactory<TService>(s, registrations));
                    break;
                case AddServiceTypesEnum.AddSingleton:
                    services.AddSingleton<IServiceByNameFactory<TService>>(s => new ServiceByNameFactory<TService>(s, registrations));
                    break;
                case AddServiceTypesEnum.AddTransient:
                    services.AddTransient<IServiceByNameFactory<TService>>(s => new ServiceByNameFactory<TService>(s, registrations));
                    break;
                // Any value outside the three listed cases is registered as a singleton.
                default:
                    services.AddSingleton<IServiceByNameFactory<TService>>(s => new ServiceByNameFactory<TService>(s, registrations));
                    break;
            }
        }
    }
}
