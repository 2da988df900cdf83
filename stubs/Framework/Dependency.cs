// Stand-in for the host's dependency container (Solribex.Infraestrutura.Dependency): a module lists its
// registrations, and the host builds the container with its own instances and resolves by constructor injection.
using System.Reflection;
using Solribex.Presentation.View;

namespace Solribex.Infraestrutura.Dependency;

public sealed record ContainerRegistration(Type Tipo);

public class ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registrations)
{
    public IReadOnlyList<ContainerRegistration> Registrations { get; } = registrations.ToList();

    protected static ContainerRegistration CreateTransient<T>() => new(typeof(T));

    /// <summary>The container of these registrations over the host's own instances.</summary>
    public Container Build(params object[] instancias) => new(Registrations.Select(r => r.Tipo).ToHashSet(), instancias);
}

/// <summary>Every registered type is transient: each resolution builds a new instance.</summary>
public sealed class Container(HashSet<Type> registrados, object[] instancias)
{
    public T Resolve<T>() => (T)Resolve(typeof(T));

    public object Resolve(Type tipo)
    {
        if (instancias.FirstOrDefault(tipo.IsInstanceOfType) is { } instancia)
            return instancia;
        if (tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(Factory<>))
            return Activator.CreateInstance(tipo, CriarFabrica(tipo.GetGenericArguments()[0]))!;
        if (!registrados.Contains(tipo))
            throw new InvalidOperationException($"{tipo.Name} não está registrado");
        return Construir(tipo);
    }

    /// <summary>A factory makes its type by constructor injection, registered or not.</summary>
    private Delegate CriarFabrica(Type tipo)
    {
        var construir = typeof(Container).GetMethod(nameof(ConstruirTipado), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(tipo);
        return Delegate.CreateDelegate(typeof(Func<>).MakeGenericType(tipo), this, construir);
    }

    private T ConstruirTipado<T>() => (T)(registrados.Contains(typeof(T)) ? Resolve(typeof(T)) : Construir(typeof(T)));

    private object Construir(Type tipo)
    {
        var construtor = tipo.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return construtor.Invoke(construtor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
    }
}
