/*
 * Awaits a child process's exit without polling, by having the thread pool wait on the process
 * handle. The returned task completes when the handle is signalled, or is cancelled through the
 * token.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ZalvaBex.Agent;

/// <summary>
/// 无轮询的子进程退出等待。
/// 不订阅 <c>Process.Exited</c> 事件，而是直接用 <see cref="ThreadPool.RegisterWaitForSingleObject"/> 监听进程句柄，
/// 取消与超时仍由调用方通过 token 传入。
/// </summary>
public static class ProcessExit
{
    public static async Task WaitAsync(Process process, CancellationToken ct = default)
    {
        if (process.HasExited)
        {
            return;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // 用进程句柄(SYNCHRONIZE) 包在 ManualResetEvent 里交给线程池等待，
        // 不再额外订阅 Exited 事件。
        using var handle = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, ownsHandle: false) };
        // With ownsHandle false, disposing the event does not close the process handle; the
        // one-shot callback completes the task when the process exits.
        var registration = ThreadPool.RegisterWaitForSingleObject(
            handle,
            (_, _) => tcs.TrySetResult(),
            state: null,
            millisecondsTimeOutInterval: Timeout.Infinite,
            executeOnlyOnce: true);
        try
        {
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
            await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on both exit and cancellation, so the wait is removed before the event wrapping
            // the handle is disposed.
            registration.Unregister(null);
        }
    }
}
