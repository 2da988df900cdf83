// Stand-in for the host framework's general helpers: task continuations, null checks, guards and threading.
using System.Runtime.CompilerServices;

namespace Solribex
{
    public static class Extensions
    {
        /// <summary>Continues on the captured synchronization context.</summary>
        public static ConfiguredTaskAwaitable WithSync(this Task task) => task.ConfigureAwait(true);

        public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> task) => task.ConfigureAwait(true);

        /// <summary>Continues on any thread.</summary>
        public static ConfiguredTaskAwaitable NoSync(this Task task) => task.ConfigureAwait(false);

        public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> task) => task.ConfigureAwait(false);

        /// <summary>Lets a task run on without waiting for it; a fault is written to the error output.</summary>
        public static void Forget(this Task task) =>
            task.ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

        public static bool IsNull<T>(this T? valor) where T : class => valor is null;

        public static bool IsNull<T>(this T? valor) where T : struct => !valor.HasValue;

        public static bool IsNullOrEmpty(this string? valor) => string.IsNullOrEmpty(valor);

        /// <summary>Posts to the context, as its own Post does, with the callback named as the framework names it.</summary>
        public static void Post(this SynchronizationContext contexto, SendOrPostCallback callback, object? state) => contexto.Post(callback, state);
    }
}

namespace Solribex.Validation
{
    using System.Runtime.CompilerServices;

    public static class Requires
    {
        public static void NotNull(object? valor, [CallerArgumentExpression(nameof(valor))] string? nome = null)
        {
            if (valor is null)
                throw new ArgumentNullException(nome);
        }

        public static void NotNullOrWhiteSpace(string? valor, [CallerArgumentExpression(nameof(valor))] string? nome = null)
        {
            if (string.IsNullOrWhiteSpace(valor))
                throw new ArgumentException("Valor vazio", nome);
        }
    }

    public static class Verify
    {
        public static void Operation(bool condicao, string mensagem)
        {
            if (!condicao)
                throw new InvalidOperationException(mensagem);
        }

        public static void FailOperation(string mensagem, Exception causa) => throw new InvalidOperationException(mensagem, causa);
    }
}

namespace Solribex.Threading
{
    /// <summary>An awaitable auto-reset event; a signal is held until it is disposed.</summary>
    public sealed class AsyncAutoResetEvent(bool sinalizado) : IDisposable
    {
        private readonly SemaphoreSlim semaforo = new(sinalizado ? 1 : 0, 1);

        public async Task<IDisposable> GetSignalAsync(CancellationToken cancellationToken = default)
        {
            await semaforo.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Sinal(semaforo);
        }

        public void Dispose() => semaforo.Dispose();

        private sealed class Sinal(SemaphoreSlim semaforo) : IDisposable
        {
            private SemaphoreSlim? semaforo = semaforo;

            public void Dispose() => Interlocked.Exchange(ref semaforo, null)?.Release();
        }
    }

    public static class ContextSwitcher
    {
        /// <summary>Continues on the given context, or on the thread pool when there is none.</summary>
        public static ContextAwaitable SwitchTo(SynchronizationContext? contexto) => new(contexto);

        public readonly struct ContextAwaitable(SynchronizationContext? contexto) : INotifyCompletion
        {
            public ContextAwaitable GetAwaiter() => this;

            public bool IsCompleted => contexto is null ? false : SynchronizationContext.Current == contexto;

            public void OnCompleted(Action continuation)
            {
                if (contexto is null)
                    ThreadPool.QueueUserWorkItem(_ => continuation());
                else
                    contexto.Post(_ => continuation(), null);
            }

            public void GetResult()
            {
            }
        }
    }
}
