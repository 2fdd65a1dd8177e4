/*
 * The device call lock covers all of a device's connections, while the connection lock asks for
 * one transport id and returns the raw answer.
 */
using System;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.Modules.CallControl.CallLock;

public interface IDeviceCallLock
{
    IObservable<bool> LockHeld { get; }
    IObservable<bool> TryTakeCallLock();
    void ReleaseCallLock();
}

internal interface IConnectionCallLock
{
    IObservable<CallLockEvent> TryTakeCallLock(string transportId);
    void ReleaseCallLock(string transportId);
}
