/*
 * Lets a consumer learn when a connection has gone away.
 */
using System;
using System.Reactive;

namespace Fenlario.NET.Sdk.ConnectionDetection;

internal interface IDisconnectMonitor
{
    IObservable<Unit> OnDisconnect { get; }
}
