using System.Windows.Input;
using ControladorLiquido.Tests.Controladores;
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.DependencyInversion;
using Solribex.Presentation.View;

namespace ControladorLiquido.Tests.Telas;

/// <summary>The host's part for screens: the container built from the module's registration, as the example builds it,
/// with a dialog that writes to a text and takes its answers from a list.</summary>
public sealed class Telas
{
    private readonly StringWriter saida = new();
    private readonly Queue<string> respostas = new();

    public Telas(Maquina maquina)
    {
        Maquina = maquina;
        Container = new LiquidoControladorModeloApresentacaoContainerRegistration()
            .Build(maquina.Bus, new MessageDialog(saida, new Respostas(respostas)), new ContextoImediato(), Navegacao);
        Navegacao.Voltou += tela => Voltas++;
    }

    public Maquina Maquina { get; }
    public Container Container { get; }
    public NavigationController Navegacao { get; } = new();
    public int Voltas { get; private set; }
    public List<string> Popups { get; } = [];

    /// <summary>What the dialogs showed so far.</summary>
    public string Dialogos => saida.ToString();

    public void Responder(string resposta) => respostas.Enqueue(resposta);

    /// <summary>Resolves the screen, binds its popups and runs it with its input.</summary>
    public async Task<T> Abrir<T, TEntrada>(TEntrada entrada) where T : ModeloApresentacaoBase<TEntrada>
    {
        var tela = Container.Resolve<T>();
        foreach (var popup in typeof(T).GetProperties().Where(p => p.Name.StartsWith("ShowPopup", StringComparison.OrdinalIgnoreCase) && p.PropertyType == typeof(ICommand) && p.CanWrite))
            popup.SetValue(tela, new SynchronizedCommand(() => Popups.Add(popup.Name)));
        await tela.Run(entrada);
        return tela;
    }

    public static Task Executar(ICommand comando, object? parametro = null) => ((SynchronizedCommand)comando).ExecuteAsync(parametro);

    /// <summary>Runs what is posted to it at once, so a test sees the screen updated when the event returns.</summary>
    private sealed class ContextoImediato : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    private sealed class Respostas(Queue<string> respostas) : TextReader
    {
        public override string? ReadLine() => respostas.TryDequeue(out var resposta) ? resposta : null;

        public override Task<string?> ReadLineAsync() => Task.FromResult(ReadLine());
    }
}
