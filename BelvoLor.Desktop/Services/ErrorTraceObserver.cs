/*
 * Collects unhandled exceptions from the app domain, from unobserved tasks and from an Avalonia
 * dispatcher, and passes them to an IErrorTrace on a background task. The thread that raised the
 * error only does a non-blocking queue write. Each handler classifies the exception and tries to
 * write it into a bounded channel. A single reader task, started in the constructor, drains the
 * channel and calls Write in arrival order. Hooks are attached separately, each at most once, and
 * Dispose detaches them, completes the channel and waits briefly for the reader.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Channels;
using Avalonia.Threading;

namespace BelvoLor.Desktop.Services;

internal sealed class ErrorTraceObserver : IDisposable
{
    private const int QueueCapacity = 64;

    private readonly IErrorTrace _trace;

    /// <summary>
    /// Once 64 entries are waiting, later writes are dropped, so a burst of errors can neither
    /// block the raising thread nor grow memory without bound.
    /// </summary>
    private readonly Channel<ErrorTraceEvent> _entries = Channel.CreateBounded<ErrorTraceEvent>(
        new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropWrite
        });

    private readonly Task _writer;
    private Dispatcher? _dispatcher;
    private bool _globalHooksAttached;
    private bool _disposed;

    public ErrorTraceObserver(IErrorTrace trace)
    {
        _trace = trace;
        // The drain loop starts at construction, so entries recorded before any hook is attached
        // are still written.
        _writer = Task.Run(WriteQueuedEntriesAsync);
    }

    public void AttachGlobalHooks()
    {
        if (_globalHooksAttached)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        _globalHooksAttached = true;
    }

    public void AttachDispatcher(Dispatcher dispatcher)
    {
        if (_dispatcher is not null)
        {
            return;
        }

        dispatcher.UnhandledException += OnDispatcherUnhandledException;
        _dispatcher = dispatcher;
    }

    internal void RecordAppDomain(object? exceptionObject)
    {
        // ExceptionObject need not be an Exception; the cast then yields null, which is what
        // Classify receives.
        Enqueue(ErrorTraceSource.AppDomain, exceptionObject as Exception);
    }

    internal void RecordTask(Exception? exception)
    {
        Enqueue(ErrorTraceSource.Task, exception);
    }

    internal void RecordDispatcher(Exception? exception)
    {
        Enqueue(ErrorTraceSource.Dispatcher, exception);
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        RecordAppDomain(args.ExceptionObject);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        RecordTask(args.Exception);
    }

    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs args)
    {
        RecordDispatcher(args.Exception);
    }

    private void Enqueue(ErrorTraceSource source, Exception? exception)
    {
        if (_disposed)
        {
            return;
        }

        // The TryWrite result is ignored, so an entry rejected by a full or completed channel is
        // lost silently.
        _entries.Writer.TryWrite(new ErrorTraceEvent(source, ErrorTraceClassifier.Classify(exception)));
    }

    private async Task WriteQueuedEntriesAsync()
    {
        // The loop ends once the writer is completed and the queue is empty, which lets the wait
        // in Dispose return.
        await foreach (var entry in _entries.Reader.ReadAllAsync())
        {
            _trace.Write(entry);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_globalHooksAttached)
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }

        if (_dispatcher is not null)
        {
            _dispatcher.UnhandledException -= OnDispatcherUnhandledException;
        }

        _entries.Writer.TryComplete();
        // Waits at most one second; entries still unwritten after that are not awaited.
        _writer.Wait(TimeSpan.FromSeconds(1));
    }
}
