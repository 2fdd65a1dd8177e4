/*
 * Takes a device-level call lock by acquiring a per-connection lock from each of the device's
 * current connections, and reports through LockHeld whether all of them were obtained. The set of
 * held transport IDs lives in currentLocks. After a successful acquisition, newly added
 * connections are locked and removed ones released until lockReleaseEvent fires. Releasing the
 * whole lock signals that event first, then releases each per-connection lock, and LockHeld drops
 * to false once no locks or no connections remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.CallControl.CallLock;

internal class DeviceCallLock : IDeviceCallLock
{
    private readonly IConnectionCallLock connectionCallLock;
    private readonly IDevice device;
    private readonly ILogger logger;

    public IObservable<bool> LockHeld { get => lockHeldSubj; }
    private readonly BehaviorSubject<bool> lockHeldSubj = new(false);
    private readonly BehaviorSubject<HashSet<string>> currentLocks = new(new HashSet<string>());
    private readonly Subject<Unit> lockReleaseEvent = new();

    public DeviceCallLock(IConnectionCallLock connectionCallLock, IDevice device, ILogger logger)
    {
        this.connectionCallLock = connectionCallLock;
        this.device = device;
        this.logger = logger;
    }

    public IObservable<bool> TryTakeCallLock()
    {
        // The connection list is read once here, and the final count check compares against this
        // snapshot, not the live list.
        var currentConnections = device.CurrentConnections;
        var allAcquiredLocks = new HashSet<string>();

        var takenLocks = Observable.Defer(() =>
            currentConnections
                .ToObservable()
                .SelectMany(connection => TakeSingleCallLock(connection)
                    .Catch((Exception ex) =>
                    {
                        logger.WriteException(ex);
                        // A failed connection yields an empty ID instead of ending the stream, so
                        // the remaining connections are still tried.
                        return Observable.Return("");
                    }))
                .Do(result => allAcquiredLocks.Add(result)));

        // TakeLast(1) waits until every connection has answered and then runs the check once. With
        // no connections nothing is emitted, so the check never runs and LockHeld is left
        // unchanged.
        var acquisitionRes = takenLocks
            .TakeLast(1)
            .Select(_ =>
             {
                 //Remove fake locks
                 allAcquiredLocks.RemoveWhere(id => string.IsNullOrEmpty(id));

                 currentLocks.OnNext(allAcquiredLocks);

                 // For example, three connections with one failure leave two IDs; 2 differs from
                 // 3, so the two locks taken are given back and the result is false.
                 if (allAcquiredLocks.Count != currentConnections.Count) //Failed to acquire all locks
                 {
                     ReleaseCallLock();
                     return false;
                 }

                 //The device has now the call lock and the SDK can allow calls to take the lock
                 lockHeldSubj.OnNext(true);
                 return true;
             })
            .ShareLast();

        // The result is subscribed here as well as returned, so the acquisition runs even if the
        // caller never subscribes, and the connection watchers start only after success.
        acquisitionRes.Subscribe(hasLock =>
            {
                if (!hasLock)
                    return;

                AcquireLockOnNewConnectionEmit();
                ReleaseLockOnRemovedConnectionEmit();
            });

        return acquisitionRes;
    }

    private IObservable<string> TakeSingleCallLock(IConnection connection)
    {
        // Deferred so the request is only sent on subscription, which lets the retry in
        // AcquireLockOnNewConnectionEmit send it again.
        var tryLock = Observable.Defer(() => connectionCallLock.TryTakeCallLock(connection.Id.TransportId));
        // A response that is not Acquired becomes an error naming the transport ID; otherwise the
        // response's TransportId is the result.
        return tryLock.Select(response =>
        {
            if (!response.Acquired)
            {
                return Observable.Throw<string>(new SdkUsageException("Failed to acquire call lock on connection " + connection.Id.TransportId));
            }

            return Observable.Return(response.TransportId);
        }).Switch(); //Use the latest call start
    }

    private void AcquireLockOnNewConnectionEmit()
    {
        device.ConnectionAdded
            .TakeUntil(lockReleaseEvent)
            .Subscribe(newConnection =>
            {
                TakeSingleCallLock(newConnection)
                    .TakeUntil(lockReleaseEvent)
                    .Select(singleLock =>
                    {
                        // The set held by currentLocks is changed in place and re-emitted, so
                        // subscribers receive the same instance.
                        currentLocks.Value.Add(singleLock);
                        currentLocks.OnNext(currentLocks.Value);
                        return Observable.Return(Unit.Default);
                    })

                    //retry 4 times before declaring failure. This is to ensure that the connection is ready to accept the lock
                    .RetryWhen(RxHelpers.ScalingRetryStrategy(3, 500))
                    .Subscribe(_ => { }, err =>
                    {
                        //The new connection did not get a new call lock. The old SDK is most likely running.
                        logger.Write($"Failed to acquire the call lock on a new connection. Another softphone " +
                                          $"running an old SDK has most likely acquired this lock. Full error: {err}.",
                            LogLevel.Warning,
                            StackLayer.NetLib);
                    }, () => { });
            });
    }

    private void ReleaseLockOnRemovedConnectionEmit()
    {
        // Stops on lockReleaseEvent, so removals after a full release do not trigger another
        // release.
        device.ConnectionRemoved
            .TakeUntil(lockReleaseEvent)
            .Subscribe(removedConnection => { ReleaseSingleCallLock(removedConnection.Id.TransportId); });
    }

    /// <summary>
    ///     This triggers the release of the call lock
    ///     No fuctional change happens here, instead it triggers the device's handler to release the lock
    /// </summary>
    public void ReleaseCallLock()
    {
        // Signalled first so the watchers for added and removed connections end before locks are
        // released.
        lockReleaseEvent.OnNext(Unit.Default);

        // Copied to a list because ReleaseSingleCallLock removes entries from the set being
        // iterated.
        var allLocks = currentLocks.Value.ToList();
        allLocks.ForEach(transportId =>
        {
            ReleaseSingleCallLock(transportId);
        });

        // With no locks held nothing is released here, and LockHeld is only set false by
        // ReleaseSingleCallLock.
        currentLocks.Value.Clear();
        currentLocks.OnNext(currentLocks.Value);
    }

    private void ReleaseSingleCallLock(string transportId)
    {
        connectionCallLock.ReleaseCallLock(transportId);
        currentLocks.Value.Remove(transportId);
        currentLocks.OnNext(currentLocks.Value);

        // Example: with two locks, releasing one leaves a count of 1, so LockHeld stays true
        // unless the device has no connections left.
        if (currentLocks.Value.Count == 0 || device.CurrentConnections.Count == 0)
        {
            lockReleaseEvent.OnNext(Unit.Default);
            lockHeldSubj.OnNext(false);
        }
    }
}
