/*
 * Checks that AddSingletonWithTrace registers a singleton that is created lazily. A static counter
 * records how many Counter instances have been built, and the test reads it before and after two
 * resolutions.
 */
using DorviLia.Appliance.Core.Library.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DorviLia.Tests.ApplianceServices;

// 010 registers its services with AddSingletonWithTrace: one instance, made on first use.
public class SingletonWithTraceTests
{
    private interface ICounter { int Id { get; } }

    private class Counter : ICounter
    {
        public static int Made;
        /// <summary>
        /// Interlocked gives each instance a distinct Id, and Made ends up holding the number
        /// built.
        /// </summary>
        public int Id { get; } = Interlocked.Increment(ref Made);
    }

    [Fact]
    public void Service_is_made_once_on_first_resolution_and_then_shared()
    {
        // Made is static and outlives each test, so it is reset here first.
        Counter.Made = 0;
        var services = new ServiceCollection().AddLogging();
        services.AddSingletonWithTrace<ICounter, Counter>();
        using var provider = services.BuildServiceProvider();

        // No instance exists yet after the provider is built, so creation waits until the service
        // is first requested.
        Assert.Equal(0, Counter.Made);
        var first = provider.GetRequiredService<ICounter>();
        var second = provider.GetRequiredService<ICounter>();

        Assert.Same(first, second);
        Assert.Equal(1, Counter.Made);
    }
}
