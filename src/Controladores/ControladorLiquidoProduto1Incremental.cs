/*
 * Drives a product-1 liquid spray controller whose flow is regulated by an incremental flow
 * controller. One H-bridge output serves as the main valve, and the section valves use either
 * H-bridge or transistor outputs. ChecarConfiguracao and ConfigurarAutomaticamente check or assign
 * the stored (theoretical) component identities; InicializarEletronica then applies fixed output
 * settings, fetches the live components into the fields and pushes configuration to them.
 * ControladorInicializado runs that initialisation and subscribes to flow-controller bus events,
 * whose handlers keep the cached controller current or re-run initialisation.
 * ControladorFinalizado unsubscribes, then brings the main valve, flow command and section valves
 * in line with the current status.
 */
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex;
using Solribex.Threading;
using Solribex.Validation;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;

public partial class ControladorLiquidoProduto1Incremental : ModeloControladorPulverizacao, IDisposable
{
    /// <summary>
    /// Holds the bus event registrations made in ControladorInicializado; disposing it unsubscribes
    /// every handler, which both ControladorFinalizado and Dispose do.
    /// </summary>
    private DisposableContainer? disposable;
    private readonly object sync = new();
    /// <summary>
    /// Starts signalled so the first GetSignalAsync proceeds at once; it orders the component fetch
    /// in InicializarEletronica against the check in the unregistered-controller handler.
    /// </summary>
    private readonly AsyncAutoResetEvent semaphoreStatus = new(true);

    public ControladorLiquidoProduto1Incremental(Bus bus, SynchronizationContext synchronizationContext) : base(bus, synchronizationContext)
    {
        IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador(IdentidadeTipoControladorPulverizacao.ControladorVazao);
    }
    /// <summary>
    /// Checks the stored components in order: position sensor, flow controller, main-valve
    /// H-bridge, then the section outputs, returning false at the first failure. If the H-bridge
    /// check of the section list fails, the same sections are checked as transistors, so sections
    /// fail only when both kinds fail.
    /// </summary>
    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
    {
        // Unlike ConfigurarAutomaticamente, a missing device is not answered with false here.
        Requires.NotNull(DispositivoControlando, "DispositivoControlando");
        if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())
            return false;

        if (!await ServicoComponenteControladorFluxoIncremental.Checar(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken).WithSync())
            return false;
        if (!await ServicoComponenteSaidaPonteH.Checar(Bus, Solicitante, DispositivoControlando.ComponenteTeorico2, cancellationToken).WithSync())
            return false;

        var ponteHList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        if (!await ServicoComponenteSaidaPonteH.Checar(Bus, Solicitante, ponteHList, cancellationToken).WithSync())
        {
            var transistorList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
            if (!await ServicoComponenteSaidaTransistor.Checar(Bus, Solicitante, transistorList, cancellationToken).WithSync())
                return false;
        }
        return true;
    }
    /// <summary>
    /// Assigns component identities from what the device's microcontroller reports: the position
    /// sensor, the flow controller, then H-bridge outputs for the main valve and each section.
    /// Transistor section outputs are not assigned here. Returns false on a missing device, a
    /// failed query, no flow controllers or too few H-bridges; identities set before a later
    /// failure stay set.
    /// </summary>
    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
    {
        if (DispositivoControlando == null)
            return false;

        var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken).WithSync();
        if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())
            return false;

        //ControladorFluxoIncremental
        var resultFluxo = await Bus.Send(new ObterTodosControladoresFluxoIncremental(Solicitante, identidadeMicrocontrolador), cancellationToken).WithSync();
        if (!resultFluxo.TryGetValue(out var fluxoLista, out var avisosFluxo) || fluxoLista.Length == 0)
            return false;

        // The list sorted highest identity first is handed over as an enumerator for
        // ConfigurarTeorico to draw from; the using disposes it at method end.
        using var fluxo = fluxoLista.OrderByDescending(x => x.Identidade.Valor).GetEnumerator();
        ServicoComponenteControladorFluxoIncremental.ConfigurarTeorico(fluxo, new[] { DispositivoControlando.ComponenteTeorico1 }, null);

        //SaidasPonteH
        var resultPonteH = await Bus.Send(new ObterTodasSaidasPonteH(Solicitante, identidadeMicrocontrolador), cancellationToken).NoSync();
        if (!resultPonteH.TryGetValue(out var ponteHLista, out var avisosPonteH))
            return false;
        // The outputs are sorted by identity, highest first. Section i takes the output at index
        // i, and the main valve the output at index 4, or the first after the sections when there
        // are more than four.
        var ponteH = ponteHLista.OrderByDescending(x => x.Identidade.Valor).ToArray();
        // Example: with 2 sections, 6 outputs are needed; the sections take indices 0 and 1 and
        // the main valve index 4, leaving 2 and 3 unused. With 6 sections, 10 are needed and the
        // main valve takes index 6.
        if (ponteH.Length < DispositivoControlando.Secoes.Count + 4)
            return false;
        DispositivoControlando.ComponenteTeorico2.IdentidadeComponente = ponteH[Math.Max(4, DispositivoControlando.Secoes.Count)].Identidade;
        for (int i = DispositivoControlando.Secoes.Count - 1; i >= 0; i--)
        {
            DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente = ponteH[i].Identidade;
        }

        return true;
    }

    /// <summary>
    /// Unsubscribes the handlers and releases the semaphore before the base class disposes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        disposable?.Dispose();
        semaphoreStatus.Dispose();
        base.Dispose(disposing);
    }

    byte cont = 0;
    /// <summary>
    /// Live components filled by InicializarEletronica. After a successful run, only one of pontesH
    /// and transistores stays non-null, and section i uses element i of it.
    /// </summary>
    ControladorFluxoIncremental? controladorFluxoIncremental;
    SaidaPonteH? geral;
    SaidaPonteH[]? pontesH;
    SaidaTransistor[]? transistores;

    /// <summary>
    /// Base initialisation runs first, then the electronics if already configured. The
    /// flow-controller check runs only when initialisation fails, so a failure with the controller
    /// already fetched, for example at the outputs, does not stop the handler registration below.
    /// </summary>
    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken).WithSync();

        if (Configurado && !await InicializarEletronica(cancellationToken).WithSync())
            Verify.Operation(controladorFluxoIncremental != null, StringsLiquido.ComponenteNaoEncontrado);

        // Disposing any earlier container first keeps a repeated initialisation from registering
        // each handler twice.
        disposable?.Dispose();
        disposable = new DisposableContainer();
        disposable.Add(Bus.RegisterEventHandler<ComandoControladorFluxoIncrementalAlterado>(new TransientEventMessageHandler<ComandoControladorFluxoIncrementalAlterado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoControladorFluxoIncrementalAlterado>(new TransientEventMessageHandler<ConfiguracaoControladorFluxoIncrementalAlterado>(EventoEletronica)));

        disposable.Add(Bus.RegisterEventHandler<ControladorFluxoIncrementalDescadastrado>(new TransientEventMessageHandler<ControladorFluxoIncrementalDescadastrado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<ControladorFluxoIncrementalCadastrado>(new TransientEventMessageHandler<ControladorFluxoIncrementalCadastrado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<StatusControladorFluxoIncrementalAlterado>(new TransientEventMessageHandler<StatusControladorFluxoIncrementalAlterado>(EventoEletronica)));
    }

    /// <summary>
    /// Handlers are dropped first, so flow-controller events can no longer change the cached
    /// components during shutdown.
    /// </summary>
    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        disposable?.Dispose();

        await base.ControladorFinalizado(cancellationToken).WithSync();
        // Runs only when configured with a flow controller, a main valve and at least one kind of
        // section output, which AtualizarValvulaGeral and AtualizarValvulasSecao index into.
        if (!(!Configurado || controladorFluxoIncremental == null || geral == null || (pontesH == null && transistores == null)))
        {
            //Desligar
            await AtualizarValvulaGeral().WithSync();
            // The flow command is reset to a new default command, cached and sent; the send is not
            // awaited, so the section update follows at once.
            controladorFluxoIncremental.Comando = new ComandoControladorFluxoIncremental();
            Bus.Send(new AlterarComandoControladorFluxoIncremental(DispositivoControlando.Identidade.IdentidadeDispositivo, controladorFluxoIncremental.Identidade, controladorFluxoIncremental.Comando), cancellationToken);

            //Desligar válvula secao
            await AtualizarValvulasSecao().WithSync();
        }
    }

    /// <summary>
    /// Returns false when the sensor setup fails, the stored flow controller or main valve is
    /// missing, or neither section list exists. Fields set before such a return keep their values.
    /// </summary>
    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())
            return false;
        var fluxoTeorico = await ServicoComponenteControladorFluxoIncremental.ObterTeorico(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken).WithSync();
        var geralTeorico = await ServicoComponenteSaidaPonteH.ObterTeorico(Bus, Solicitante, DispositivoControlando.ComponenteTeorico2, cancellationToken).WithSync();
        var ponteHList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        var transistorList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1).ToArray();
        var ponteHTeorico = await ServicoComponenteSaidaPonteH.ObterTeorico(Bus, Solicitante, ponteHList, cancellationToken).WithSync();
        var transistorTeorico = await ServicoComponenteSaidaTransistor.ObterTeorico(Bus, Solicitante, transistorList, cancellationToken).WithSync();
        if (fluxoTeorico == null || geralTeorico == null || (ponteHTeorico == null && transistorTeorico == null))
            return false;

        //PonteH
        geralTeorico.ConfiguracaoSaidaPonteH = new ConfiguracaoSaidaPonteH(0, 100, 0, 100, 120);
        foreach (var x in ponteHTeorico ?? Array.Empty<SaidaPonteHTeorica>())
        {
            x.ConfiguracaoSaidaPonteH = new ConfiguracaoSaidaPonteH(0, 100, 0, 100, 120);
        }

        //Transistor
        foreach (var x in transistorTeorico ?? Array.Empty<SaidaTransistorTeorica>())
        {
            x.ConfiguracaoTransistor = new ConfiguracaoSaidaTransistor(0, 100, 120);
        }

        // ret gates each later Configurar call, so after the first failure the remaining ones are
        // skipped and false is returned.
        var ret = true;
        // The fields are assigned while holding the signal, so the unregistered-controller handler
        // does not read them mid-update; every return inside releases it through the using.
        using (var signal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            //Fluxo
            controladorFluxoIncremental = await ServicoComponenteControladorFluxoIncremental.Obter(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken).WithSync();
            //Geral
            geral = await ServicoComponenteSaidaPonteH.Obter(Bus, Solicitante, DispositivoControlando.ComponenteTeorico2, cancellationToken).WithSync();
            //PonteH
            pontesH = await ServicoComponenteSaidaPonteH.Obter(Bus, Solicitante, ponteHList, cancellationToken).WithSync();
            //Transistor
            transistores = await ServicoComponenteSaidaTransistor.Obter(Bus, Solicitante, transistorList, cancellationToken).WithSync();

            if (controladorFluxoIncremental == null || geral == null)
                return false;
            if (ret)
                ret &= await ServicoComponenteControladorFluxoIncremental.Configurar(Bus, Solicitante, new[] { fluxoTeorico }, new[] { controladorFluxoIncremental }, cancellationToken).WithSync();
            if (ret)
                ret &= await ServicoComponenteSaidaPonteH.Configurar(Bus, Solicitante, new[] { geralTeorico }, new[] { geral }, cancellationToken).WithSync();
            if (ret)
            {
                // The maximum flow is only raised, never lowered: with VazaoMaximoP1 at 20 and
                // LpmSetPointMax at 30 it becomes 30, while at 40 it stays 40. The editable copy
                // follows in both cases.
                if (Parametros.VazaoMaximoP1 < controladorFluxoIncremental.Configuracao.LpmSetPointMax)
                    Parametros.VazaoMaximoP1 = controladorFluxoIncremental.Configuracao.LpmSetPointMax;
                ParametrosEditaveis.VazaoMaximoP1 = Parametros.VazaoMaximoP1;
            }
            // Sections fall back to transistors when either the live or the stored H-bridge list
            // is missing or empty. The unused kind is set to null, so the valve methods pick the
            // other.
            if (pontesH == null || pontesH.Length == 0 || ponteHTeorico == null || ponteHTeorico.Length == 0)
            {
                pontesH = null;

                if (transistores == null || transistores.Length == 0 || transistorTeorico == null || transistorTeorico.Length == 0)
                    return false;

                if (ret)
                    ret &= await ServicoComponenteSaidaTransistor.Configurar(Bus, Solicitante, transistorTeorico, transistores, cancellationToken).WithSync();
                return ret;
            }

            transistores = null;
            if (ret)
                ret &= await ServicoComponenteSaidaPonteH.Configurar(Bus, Solicitante, ponteHTeorico, pontesH, cancellationToken).WithSync();
            return ret;
        }
    }

    #region FluxoIncremental
    private async Task EventoEletronica(ControladorFluxoIncrementalDescadastrado notification, CancellationToken cancellationToken)
    {
        // The state is read under the semaphore but released before reinitialising, because
        // InicializarEletronica waits on the same event.
        using (var signal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            if (!Configurado || controladorFluxoIncremental == null)
                return;
        }

        // Initialisation is re-run on the captured context only when the notification names this
        // device's flow controller.
        if (notification.IdentidadeComponente == DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
        {
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            // Configurado takes the result, so a controller that cannot be set up again leaves the
            // device unconfigured.
            Configurado = await InicializarEletronica(cancellationToken).NoSync();
        }
    }
    /// <summary>
    /// Only an unconfigured device reacts, and any registered controller triggers the attempt.
    /// Initialisation runs before the switch to the captured context, where only Configurado is
    /// set.
    /// </summary>
    private async Task EventoEletronica(ControladorFluxoIncrementalCadastrado notification, CancellationToken cancellationToken)
    {
        if (Configurado)
            return;

        if (await InicializarEletronica(cancellationToken).NoSync())
        {
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            Configurado = true;
        }
    }
    /// <summary>
    /// The cached command follows only this device's flow controller and is left unchanged while
    /// paused.
    /// </summary>
    private Task EventoEletronica(ComandoControladorFluxoIncrementalAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorFluxoIncremental == null || Pausado)
            return Task.CompletedTask;
        if (notification.IdentidadeComponente != DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            return Task.CompletedTask;
        controladorFluxoIncremental.Comando = notification.ComandoControladorFluxoIncremental;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Same filter as the command handler; the cached configuration replaced here supplies
    /// LpmSetPointMax when initialisation runs.
    /// </summary>
    private Task EventoEletronica(ConfiguracaoControladorFluxoIncrementalAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorFluxoIncremental == null || Pausado)
            return Task.CompletedTask;
        if (notification.IdentidadeComponente != DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            return Task.CompletedTask;
        controladorFluxoIncremental.Configuracao = notification.ConfiguracaoControladorFluxoIncremental;
        return Task.CompletedTask;
    }
    private Task EventoEletronica(StatusControladorFluxoIncrementalAlterado notification, CancellationToken cancellationToken)
    {
        // Same filtering again: the cached status follows only this device's controller while
        // not paused.
        if (controladorFluxoIncremental == null || Pausado)
            return Task.CompletedTask;
        if (notification.IdentidadeComponente != DispositivoControlando.ComponenteTeorico1.IdentidadeComponente)
            return Task.CompletedTask;
        controladorFluxoIncremental.Status = notification.StatusControladorFluxoIncremental;
        return Task.CompletedTask;
    }

    #endregion

    #region Alterar Valvula
    /// <summary>
    /// Opens the main valve when the controller is on, not stopped and at least one section is on;
    /// otherwise it closes the valve, and the result says whether the valve should be open. Horario
    /// in the cached command records the last direction sent, and inversion swaps which direction
    /// means open. A command goes out only on a change and is not awaited. Requires geral to be
    /// set.
    /// </summary>
    private Task<bool> AtualizarValvulaGeral()
    {
        if (StatusControladorEditavel.Status && !StatusControladorEditavel.Parado && !StatusControladorEditavel.Secoes.All(x => !x.Status))
        {
            // Example without inversion: when active and Horario is already true, it returns true
            // and sends nothing. When Horario is false, it falls through, sends (100, true, false)
            // and returns true.
            if (geral.Comando.Horario != (Parametros.InverterValvulaP1 ?? false))
                return Task.FromResult(true);
        }
        else
        {
            if (geral.Comando.Horario == (Parametros.InverterValvulaP1 ?? false))
                return Task.FromResult(false);
        }

        if (StatusControladorEditavel.Status && !StatusControladorEditavel.Parado && !StatusControladorEditavel.Secoes.All(x => !x.Status))
        {
            geral.Comando = (Parametros.InverterValvulaP1 ?? false) ?
                new ComandoSaidaPonteH(100, false, true) :
                new ComandoSaidaPonteH(100, true, false);
        }
        else
        {
            geral.Comando = (Parametros.InverterValvulaP1 ?? false) ?
                new ComandoSaidaPonteH(100, true, false) :
                new ComandoSaidaPonteH(100, false, true);
        }
        Bus.Send(new AlterarComandoSaidaPonteH(DispositivoControlando.Identidade.IdentidadeDispositivo, DispositivoControlando.ComponenteTeorico2.IdentidadeComponente, geral.Comando));
        return Task.FromResult(StatusControladorEditavel.Status && !StatusControladorEditavel.Parado && !StatusControladorEditavel.Secoes.All(x => !x.Status));
    }
    /// <summary>
    /// Drives each section valve as the main valve is driven, through H-bridges when present, else
    /// through transistors. Element i serves status section i, so the output array must be at least
    /// as long as Secoes. Unchanged sections are skipped, and the result is true only if every send
    /// returned 0.
    /// </summary>
    private async Task<bool> AtualizarValvulasSecao()
    {
        bool ret = true;
        for (int i = 0; i < StatusControladorEditavel.Secoes.Count; i++)
        {
            if (pontesH != null)
            {
                if (StatusControladorEditavel.Secoes[i].Status)
                {
                    if (pontesH[i].Comando.Horario != (Parametros.InverterValvulaP1 ?? false))
                        continue;
                }
                else
                {
                    if (pontesH[i].Comando.Horario == (Parametros.InverterValvulaP1 ?? false))
                        continue;
                }

                // As for the main valve, inversion swaps the direction flags.
                if (StatusControladorEditavel.Secoes[i].Status)
                {
                    pontesH[i].Comando = (Parametros.InverterValvulaP1 ?? false) ? new ComandoSaidaPonteH(100, false, true) : new ComandoSaidaPonteH(100, true, false);
                }
                else
                {
                    pontesH[i].Comando = (Parametros.InverterValvulaP1 ?? false) ? new ComandoSaidaPonteH(100, true, false) : new ComandoSaidaPonteH(100, false, true);
                }
                var id = pontesH[i].Identidade;
                var data = pontesH[i].Comando;
                var response = await Bus.Send(new AlterarComandoSaidaPonteH(DispositivoControlando.Identidade.IdentidadeDispositivo, id, data)).WithSync();
                ret &= response == 0;
            }
            else if (transistores != null)
            {
                if (StatusControladorEditavel.Secoes[i].Status)
                {
                    // A transistor is open at power 100, or at 0 when inverted, and the float
                    // compare allows a 0.001 tolerance. Example: with inversion on, a section that
                    // is on and already at power 0 is skipped.
                    if (Math.Abs(transistores[i].Comando.Potencia - ((Parametros.InverterValvulaP1 ?? false) ? 0f : 100f))  < 0.001f)
                        continue;
                }
                else
                {
                    if (Math.Abs(transistores[i].Comando.Potencia - ((Parametros.InverterValvulaP1 ?? false) ? 100f : 0f)) < 0.001f)
                        continue;
                }

                if (StatusControladorEditavel.Secoes[i].Status)
                {
                    transistores[i].Comando = new ComandoSaidaTransistor((Parametros.InverterValvulaP1 ?? false) ? 0 : 100);
                }
                else
                {
                    transistores[i].Comando = new ComandoSaidaTransistor((Parametros.InverterValvulaP1 ?? false) ? 100 : 0);
                }
                var id = transistores[i].Identidade;
                var data = transistores[i].Comando;
                var response = await Bus.Send(new AlterarComandoSaidaTransistor(DispositivoControlando.Identidade.IdentidadeDispositivo, id, data)).WithSync();
                ret &= response == 0;
            }
        }
        return ret;
    }
    #endregion
}
