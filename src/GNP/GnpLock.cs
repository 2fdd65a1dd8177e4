using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;

namespace Fenlario.NET.Sdk.GNP;

/// <summary>
/// Lets one GNP request at a time onto a transport; the next waits until the one before ends.
/// </summary>
internal class GnpLock(ITransport transport)
{
    private static readonly ConditionalWeakTable<ITransport, SemaphoreSlim> Semaphores = new();
    private readonly SemaphoreSlim semaphore = Semaphores.GetValue(transport, _ => new SemaphoreSlim(1, 1));

    public IObservable<T> Run<T>(IObservable<T> request) => Observable.Using(
        async cancellation =>
        {
            await semaphore.WaitAsync(cancellation);
            return Disposable.Create(() => semaphore.Release());
        },
        (_, _) => Task.FromResult(request));
}
