using System;
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.ToolsAndHelpers;

internal static class RxHelpers
{
    /// <summary>
    /// Runs the factory on subscription, so a throw in it becomes an OnError.
    /// </summary>
    public static IObservable<T> FailAsync<T>(Func<IObservable<T>> factory) => Observable.Defer(factory);

    /// <summary>
    /// For RetryWhen: waits delayMs times the try number before each retry, and passes the error on
    /// after maxRetries.
    /// </summary>
    public static Func<IObservable<Exception>, IObservable<Unit>> ScalingRetryStrategy(int maxRetries, int delayMs) =>
        errors => errors.SelectMany((error, index) => index < maxRetries
            ? Observable.Timer(TimeSpan.FromMilliseconds(delayMs * (index + 1))).Select(_ => Unit.Default)
            : Observable.Throw<Unit>(error));

    /// <summary>
    /// The source runs once, at the first subscription; every subscriber, early or late, gets its
    /// last value.
    /// </summary>
    public static IObservable<T> ShareLast<T>(this IObservable<T> source) => source.PublishLast().AutoConnect();

    /// <summary>
    /// Subscribes to the source, then runs the action: for answers that come while it runs.
    /// </summary>
    public static IObservable<T> SubscribeThen<T>(this IObservable<T> source, Action action) =>
        Observable.Create<T>(observer =>
        {
            var subscription = source.Subscribe(observer);
            action();
            return subscription;
        });

    public static void WriteException(this ILogger logger, Exception exception) =>
        logger.Write(exception.ToString(), LogLevel.Error);
}
