using System.Collections.Generic;

namespace CloudReplicatorServiceConsoleHost.DependencyInjectionExtension
{
    /// <summary>
    /// Used to obtain a service by its name.
    /// </summary>
    public interface IServiceByNameFactory<TService>
    {
        /// <summary>
        /// Gets the service by name.
        /// </summary>
        /// <param name="name">Dependency injection key of service.</param>
        /// <returns>Instance of service with the given key.</returns>
        TService GetServiceByName(string name);

        /// <summary>
        /// Returns true if service with the given key exists, and false otherwise.
        /// </summary>
        /// <param name="name">Dependency injection key of service to check for.</param>
        /// <returns>True if service exists.</returns>
        bool CheckIfNameExists(string name);

        /// <summary>
        /// Returns the keys the factory can resolve by name.
        /// </summary>
        List<string> GetAllNames();
    }
}
