/*
 * Drives a flow-controller simulation for incremental spray controllers (Distancia, Tempo,
 * Hectare) by filling in the hooks of ModeloApresentacaoSimulacaoBase. At start it rejects any
 * other controller type, then subscribes to incremental flow status events and reads each
 * product's LPM setpoint limits from its main flow controller. Commands go out over the Bus either
 * as litres per minute or as a power percentage. Incoming status events pass the filtered litres
 * per minute back to the base through RetornoEventoFluxoPrincipal.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

public class ModeloApresentacaoSimulacaoIncremental(
    Bus bus,
    MessageDialog messageDialog,
    SynchronizationContext synchronizatonContext,
    NavigationController navigationController
) : ModeloApresentacaoSimulacaoBase(bus, messageDialog, synchronizatonContext, navigationController)
{
    /// <summary>
    /// Returning true means the Percent overload of EnviarComandoControladorFluxo below sends a
    /// real command instead of throwing.
    /// </summary>
    protected override bool SuportaPotencia => true;

    protected override Task OnRunStarting(ModeloControladorPulverizacao input)
    {
        // Any identity other than these three throws before base.OnRunStarting runs, so the base
        // start logic never sees a positional or unknown controller.
        if (input.Identidade is not (
             IdentidadeTipoControladorPulverizacao.Distancia or
             IdentidadeTipoControladorPulverizacao.Tempo or
             IdentidadeTipoControladorPulverizacao.Hectare))
        {
            throw new InvalidOperationException(
                "Informe um tipo de controlador incremental válido.");
        }

        return base.OnRunStarting(input);
    }

    /// <summary>
    /// The handle from RegisterEventHandler is returned as IDisposable so the registration can be
    /// disposed later.
    /// </summary>
    protected override IDisposable RegistrarEventoControladorFluxo()
        => Bus.RegisterEventHandler<StatusControladorFluxoIncrementalAlterado>(EventoStatusControladorFluxoIncrementalAlterado);

    protected override async Task CarregarDadosControladorEspecifico()
    {
        foreach (var produto in Produtos)
        {
            // A product with no main flow controller is skipped and keeps whatever LPM limits it
            // already had.
            if (produto.IdentidadeControladorFluxoPrincipal is not null)
            {
                // The device identity comes from SessaoDoDispositivo here, while the commands
                // below address DispositivoControlando.
                var resultado = await Bus.Send(new ObterControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, produto.IdentidadeControladorFluxoPrincipal, true, true)).WithSync();

                // If the query fails, the product is left unchanged and the returned warnings are
                // discarded.
                if (resultado.TryGetValue(out var dados, out var avisos))
                {
                    // The maximum LPM setpoint is passed first and the minimum second.
                    produto.DefinirValoresEspecificoEletronica(dados.Configuracao.LpmSetPointMax, dados.Configuracao.LpmSetPointMin);
                }
            }
        }
    }

    protected override async Task<bool> EnviarComandoControladorFluxo(IdentidadeComponente identidadeComponente, float litrosPorMinuto, bool parar = false)
    {
        // A stop request builds the parameterless command and ignores litrosPorMinuto.
        var comando = parar ? new ComandoControladorFluxoIncremental() : new ComandoControladorFluxoIncremental(litrosPorMinuto);

        // The command counts as accepted only when the reply equals
        // AvisosControladorFluxoIncremental.Nenhum, so any warning makes it return false.
        return await Bus.Send(new AlterarComandoControladorFluxoIncremental(ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo, identidadeComponente, comando)).WithSync() == AvisosControladorFluxoIncremental.Nenhum;
    }

    protected override async Task<bool> EnviarComandoControladorFluxo(IdentidadeComponente identidadeComponente, Percent potencia, bool parar = false)
    {
        // There are three cases. With parar true the empty command is built. A non-zero potencia
        // gives the Percent command. When potencia is 0 and parar is false, the boolean
        // constructor is used with true.
        var comando = parar ? new ComandoControladorFluxoIncremental() : potencia.Value != 0 ? new ComandoControladorFluxoIncremental(potencia) : new ComandoControladorFluxoIncremental(true);

        return await Bus.Send(new AlterarComandoControladorFluxoIncremental(ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo, identidadeComponente, comando)).WithSync() == AvisosControladorFluxoIncremental.Nenhum;
    }

    private Task EventoStatusControladorFluxoIncrementalAlterado(StatusControladorFluxoIncrementalAlterado notification, CancellationToken cancellationToken)
    {
        // The filtered LPM reading is forwarded, not a raw value.
        RetornoEventoFluxoPrincipal(notification.IdentidadeComponente, notification.StatusControladorFluxoIncremental.LitrosPorMinutoFiltrado);
        return Task.CompletedTask;
    }
}
