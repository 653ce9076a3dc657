/*
 * Lists three dependency injection lifetimes, each named after the matching registration method on
 * a service collection.
 */
using CloudReplicatorServiceConsoleHost.DependencyInjectionExtension;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using NLog;

namespace CloudReplicatorServiceConsoleHost
{
    public enum AddServiceTypesEnum
    {
        AddSingleton,
        AddScoped,
        AddTransient,
    }
}
