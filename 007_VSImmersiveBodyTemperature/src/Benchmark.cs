/*
 * Times a block of code: Start captures the calling member's name and starts a stopwatch, and
 * disposing the returned object stops it and logs the elapsed milliseconds through the static
 * Logger, which must be set before any Dispose.
 */
using JetBrains.Annotations;
using System;
using System.Diagnostics;
using Vintagestory.API.Common;

namespace VS_ImmersiveBodyTemperature;

public class Benchmark : IDisposable
{
    private readonly string _caller;
    private readonly Stopwatch _stopwatch = new();
    
    public static ILogger Logger { get; set; }

    private Benchmark([NotNull] string caller)
    {
        _caller = caller ?? throw new ArgumentNullException(nameof(caller));
        _stopwatch.Start();
    }

    public void Dispose()
    {
        _stopwatch.Stop();
        Logger.Debug($"{_caller} took {_stopwatch.Elapsed.TotalMilliseconds:N2} ms to execute.");
    }

    [MustUseReturnValue]
    public static Benchmark Start(
        [System.Runtime.CompilerServices.CallerMemberName]
        string caller = null
    )
    {
        return new Benchmark(caller);
    }
}
