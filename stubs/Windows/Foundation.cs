// Stand-in for the Windows Runtime (Windows.Foundation, Windows.Storage.Streams and the
// System-side bridges that make WinRT operations awaitable). SyveRio runs on Windows 10 against
// the real Windows Runtime; this assembly holds only the members its code calls, so that it
// builds and its tests run on any .NET.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    /// <summary>An asynchronous WinRT operation backed by a task.</summary>
    public class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(Task<TResult> task) { Task = task; }

        public Task<TResult> Task { get; }
    }
}

namespace System
{
    using System.Runtime.CompilerServices;
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.Task.GetAwaiter();

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Task;
    }
}

namespace Windows.Foundation
{
    public class Deferral
    {
        private readonly Action _completed;

        internal Deferral(Action completed) { _completed = completed; }

        public void Complete() => _completed();
    }
}
