/*
 * Lets callers resolve one of several implementations of a service by a string name. AddByName
 * starts a builder, Add maps each name to an implementation type, and Build registers a transient
 * factory that holds that map. At resolve time GetServiceByName fetches the factory and asks it
 * for the name, and the factory resolves the mapped type from the container, so each
 * implementation type must be registered separately.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Common.Extensions.DependencyInjection
{
    internal class ServiceByNameFactory<TService> : IServiceByNameFactory<TService>
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDictionary<string, Type> _registrations;

        public ServiceByNameFactory(
            IServiceProvider serviceProvider,
            IDictionary<string, Type> registrations)
        {
            _serviceProvider = serviceProvider;
            _registrations = registrations;
        }

        public TService GetByName(string name)
        {
            // An unknown name throws rather than returning null, and lookup uses the builder's
            // comparer, so with case-insensitive settings 'Zip' finds a type added as 'zip'.
            if (!_registrations.TryGetValue(name, out var type))
                throw new ArgumentException($"Service name '{name}' is not registered");

            // GetService yields null for a type the container does not know, so an unregistered
            // implementation comes back as null here.
            return (TService) _serviceProvider.GetService(type);
        }

        public ICollection<string> GetNames()
        {
            // This is the live key collection of the shared map, not a snapshot.
            return _registrations.Keys;
        }
    }

    public static class FactoryServiceCollectionExtensions
    {
        public static TService GetByName<TService>(this IServiceProvider provider, string name)
        {
            return provider.GetServiceByName<TService>(name);
        }

        public static TService GetServiceByName<TService>(this IServiceProvider provider, string name)
        {
            var factory = provider.GetService<IServiceByNameFactory<TService>>();
            if(factory == null)
                throw new InvalidOperationException($"The factory {typeof(IServiceByNameFactory<TService>)} is not registered. Please use {nameof(FactoryServiceCollectionExtensions)}.{nameof(AddByName)}() to register names.");

            return factory.GetByName(name);
        }

        public static ServicesByNameBuilder<TService> AddByName<TService>(
            this IServiceCollection services)
        {
            // Default settings leave CaseInsensitiveNames false, so names are matched
            // case-sensitively.
            return new ServicesByNameBuilder<TService>(services, default);
        }

        public static ServicesByNameBuilder<TService> AddByName<TService>(
            this IServiceCollection services,
            NameBuilderSettings settings)
        {
            return new ServicesByNameBuilder<TService>(services, settings);
        }
    }

    public interface IServiceByNameFactory<out TService>
    {
        TService GetByName(string name);
        ICollection<string> GetNames();
    }

    public struct NameBuilderSettings
    {
        public bool CaseInsensitiveNames;
    }

    public class ServicesByNameBuilder<TService>
    {
        private readonly IServiceCollection _services;
        private readonly IDictionary<string, Type> _registrations;

        internal ServicesByNameBuilder(IServiceCollection services, NameBuilderSettings settings)
        {
            _services = services;
            _registrations = settings.CaseInsensitiveNames
                ? new Dictionary<string, Type>(
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Type>();
        }

        public ServicesByNameBuilder<TService> Add(string name, Type implementationType)
        {
            // Dictionary.Add throws ArgumentException for a name already present, including a case
            // variant when names are case-insensitive.
            _registrations.Add(name, implementationType);
            return this;
        }

        public ServicesByNameBuilder<TService> Add<TImplementation>(string name)
            where TImplementation : TService
        {
            return Add(name, typeof(TImplementation));
        }

        public void Build()
        {
            // The factory keeps this same dictionary, not a copy, so names added after Build are
            // still seen by it.
            var registrations = _registrations;
            _services.AddTransient<IServiceByNameFactory<TService>>(
                s => new ServiceByNameFactory<TService>(s, registrations));
        }
    }
}
