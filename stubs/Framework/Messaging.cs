// Stand-in for the host framework's in-process mediator (Solribex.Framework.Aplicacao.Messaging).
using System.Collections.Concurrent;

namespace Solribex.Framework.Aplicacao.Messaging;

/// <summary>A request whose one handler answers with a TResposta.</summary>
public interface IRequest<TResposta>
{
}

/// <summary>An answer that holds either a value or the warning that explains its absence.</summary>
public readonly struct Result<TValor, TAviso>
{
    private readonly TValor valor;
    private readonly TAviso aviso;

    private Result(TValor valor, TAviso aviso, bool temValor)
    {
        this.valor = valor;
        this.aviso = aviso;
        HasValue = temValor;
    }

    public bool HasValue { get; }

    public static Result<TValor, TAviso> Ok(TValor valor) => new(valor, default!, true);

    public static Result<TValor, TAviso> Falha(TAviso aviso) => new(default!, aviso, false);

    public bool TryGetValue(out TValor valor, out TAviso aviso)
    {
        valor = this.valor;
        aviso = this.aviso;
        return HasValue;
    }

    public TValor GetValue() => HasValue ? valor : throw new InvalidOperationException("Sem valor: " + aviso);

    public override string ToString() => (HasValue ? valor?.ToString() : aviso?.ToString()) ?? string.Empty;
}

public sealed class TransientEventMessageHandler<TEvento>
{
    public TransientEventMessageHandler(Func<TEvento, CancellationToken, Task> handler) => Handler = handler;

    public Func<TEvento, CancellationToken, Task> Handler { get; }
}

public class Bus
{
    private readonly ConcurrentDictionary<Type, Func<object, CancellationToken, Task<object?>>> handlers = new();
    private readonly object syncEventos = new();
    private readonly Dictionary<Type, List<Func<object, CancellationToken, Task>>> eventos = [];

    /// <summary>Registers the one handler of a request type, replacing any earlier one.</summary>
    public void RegisterHandler<TRequest, TResposta>(Func<TRequest, CancellationToken, Task<TResposta>> handler)
        where TRequest : IRequest<TResposta>
    {
        handlers[typeof(TRequest)] = async (request, ct) => await handler((TRequest)request, ct).ConfigureAwait(false);
    }

    public void RegisterHandler<TRequest, TResposta>(Func<TRequest, Task<TResposta>> handler)
        where TRequest : IRequest<TResposta>
    {
        RegisterHandler<TRequest, TResposta>((request, _) => handler(request));
    }

    public void RegisterHandler<TRequest, TResposta>(Func<TRequest, TResposta> handler)
        where TRequest : IRequest<TResposta>
    {
        RegisterHandler<TRequest, TResposta>((request, _) => Task.FromResult(handler(request)));
    }

    public async Task<TResposta> Send<TResposta>(IRequest<TResposta> request, CancellationToken cancellationToken = default)
    {
        if (!handlers.TryGetValue(request.GetType(), out var handler))
            throw new InvalidOperationException("Nenhum handler para " + request.GetType().Name);
        return (TResposta)(await handler(request, cancellationToken).ConfigureAwait(false))!;
    }

    public IDisposable RegisterEventHandler<TEvento>(Func<TEvento, CancellationToken, Task> handler)
    {
        Func<object, CancellationToken, Task> entrada = (evento, ct) => handler((TEvento)evento, ct);
        lock (syncEventos)
        {
            if (!eventos.TryGetValue(typeof(TEvento), out var lista))
                eventos[typeof(TEvento)] = lista = [];
            lista.Add(entrada);
        }

        return new Registro(() =>
        {
            lock (syncEventos)
                eventos[typeof(TEvento)].Remove(entrada);
        });
    }

    public IDisposable RegisterEventHandler<TEvento>(TransientEventMessageHandler<TEvento> handler) =>
        RegisterEventHandler(handler.Handler);

    /// <summary>Hands an event to every handler subscribed to its type, one after another.</summary>
    public async Task Publish<TEvento>(TEvento evento, CancellationToken cancellationToken = default)
    {
        Func<object, CancellationToken, Task>[] lista;
        lock (syncEventos)
            lista = eventos.TryGetValue(typeof(TEvento), out var registrados) ? registrados.ToArray() : [];
        foreach (var handler in lista)
            await handler(evento!, cancellationToken).ConfigureAwait(false);
    }

    private sealed class Registro(Action remover) : IDisposable
    {
        private Action? remover = remover;

        public void Dispose() => Interlocked.Exchange(ref remover, null)?.Invoke();
    }
}

public sealed class DisposableContainer : IDisposable
{
    private readonly List<IDisposable> itens = [];

    public void Add(IDisposable item)
    {
        lock (itens)
            itens.Add(item);
    }

    public void Dispose()
    {
        IDisposable[] copia;
        lock (itens)
        {
            copia = itens.ToArray();
            itens.Clear();
        }

        foreach (var item in copia)
            item.Dispose();
    }
}
