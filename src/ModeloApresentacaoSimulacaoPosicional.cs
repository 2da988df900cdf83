/*
 * Drives a flow-controller simulation for positional spray controllers (OnOff, Rampa, Encoder) by
 * filling in the hooks of ModeloApresentacaoSimulacaoBase. Only litres-per-minute commands are
 * supported. It subscribes to StatusControladorFluxoAlterado and passes each reading back through
 * RetornoEventoFluxoPrincipal.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

public class ModeloApresentacaoSimulacaoPosicional(
    Bus bus,
    MessageDialog messageDialog,
    SynchronizationContext synchronizatonContext,
    NavigationController navigationController
) : ModeloApresentacaoSimulacaoBase(bus, messageDialog, synchronizatonContext, navigationController)
{
    /// <summary>
    /// False marks that power-percentage commands are not available, matching the Percent overload
    /// below, which always throws.
    /// </summary>
    protected override bool SuportaPotencia => false;

    protected override Task OnRunStarting(ModeloControladorPulverizacao input)
    {
        // Only these three identities are accepted; any other throws before base.OnRunStarting
        // runs.
        if (input.Identidade is not (
             IdentidadeTipoControladorPulverizacao.OnOff or
             IdentidadeTipoControladorPulverizacao.Rampa or
             IdentidadeTipoControladorPulverizacao.Encoder))
        {
            throw new InvalidOperationException(
                "Informe um tipo de controlador posicional válido.");
        }

        return base.OnRunStarting(input);
    }

    protected override IDisposable RegistrarEventoControladorFluxo()
        => Bus.RegisterEventHandler<StatusControladorFluxoAlterado>(EventoStatusControladorFluxoAlterado);

    protected override async Task<bool> EnviarComandoControladorFluxo(IdentidadeComponente identidadeComponente, float litrosPorMinuto, bool parar = false)
    {
        // A stop request sends the parameterless ComandoControladorFluxo and ignores the
        // litrosPorMinuto value.
        var comando = parar ? new ComandoControladorFluxo() : new ComandoControladorFluxo(litrosPorMinuto);

        // Success is true only when the reply equals AvisosControladorFluxo.Nenhum, so any warning
        // returns false.
        return await Bus.Send(new AlterarComandoControladorFluxo(ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo, identidadeComponente, comando)).WithSync() == AvisosControladorFluxo.Nenhum;
    }

    protected override async Task<bool> EnviarComandoControladorFluxo(IdentidadeComponente identidadeComponente, Percent potencia, bool parar = false)
    {
        // Every call throws, including a stop request with parar set to true.
        throw new InvalidOperationException("Controlador de fluxo posicional não possuí comando que aceite a potência como parâmetro");
    }

    private Task EventoStatusControladorFluxoAlterado(StatusControladorFluxoAlterado notification, CancellationToken cancellationToken)
    {
        // The unfiltered LitrosPorMinuto status value is reported here.
        RetornoEventoFluxoPrincipal(notification.IdentidadeComponente, notification.StatusControladorFluxo.LitrosPorMinuto);
        return Task.CompletedTask;
    }
}
