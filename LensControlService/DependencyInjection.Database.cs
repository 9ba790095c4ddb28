/*
 * Registers each database implementation as a singleton, so every consumer in one container shares
 * one instance, including JsonObjectDatabase's write lock. The two system database methods are
 * alternatives for ISystemDatabase.
 */
using System.Diagnostics.CodeAnalysis;
using LensControlService.Database;
using LensControlService.Database.System;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Database;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

[ExcludeFromCodeCoverage(Justification = "No logic to test")]
public static partial class DependencyInjection
{
    public static IServiceCollection UseProgramDataDatabase(this IServiceCollection services)
        => services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();

    public static IServiceCollection UseObjectDatabase(this IServiceCollection services)
        => services.AddSingleton<IObjectDatabase, JsonObjectDatabase>();
    
    public static IServiceCollection UseProtectedStorage(this IServiceCollection services)
        => services.AddSingleton<IProtectedStorage, ProtectedStorage>();
    
    public static IServiceCollection UseWindowsRegistrySystemDatabase(this IServiceCollection services)
        => services.AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
            .AddSingleton<ISystemDatabase, WindowsRegistrySystemDatabase>();

    /// <summary>
    /// If both system database methods are called, resolving a single ISystemDatabase yields
    /// whichever was registered last.
    /// </summary>
    public static IServiceCollection UseMacSystemDatabase(this IServiceCollection services)
        => services.AddSingleton<ISystemDatabase, MacSystemDatabase>();
}
