/*
 * Keeps a liquid sprayer controller's screen model in step with the machine for up to three
 * products (P1, P2, P3). Each control cycle, `Controlando` adds up product consumed from measured
 * flow and works out each section's real dose and dose error. It copies active sections into the
 * aggregate sensors. `ChecandoAlarmes` then compares those readings with configured limits and
 * registers or removes summarized alarm records through the base class. Some alarms register at
 * once; others first keep an unregistered record and register it only after the condition lasts
 * longer than `AlarmTimer`. On each position change, `TrocouPosicao` takes the consumption from
 * the tank levels, adds it to the applied totals and recomputes the work-session indicators.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Validation;
using ApontamentoAlarmeResumidoMsg = Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados.ApontamentoAlarmeResumido;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro
{
    public abstract partial class ModeloControladorPulverizacao
        : ModeloControladorGenerico<MetasSensorPulverizacao, MetasAlarmePulverizacao, MetasIndicadorPulverizacao, MediaSensorPulverizacao, MediaAlarmePulverizacao, MediaIndicadorPulverizacao, ParametroTipoAplicacaoPulverizacao, IndicadoresPulverizacao, SensoresPulverizacao>
    {
        #region Constructors

        /// <summary>
        /// Starts each product's electronic minimum flow at 0.1 and installs a default controller
        /// configuration built from fixed values.
        /// </summary>
        protected ModeloControladorPulverizacao(Bus bus,
            SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {
            // These fields are written directly, so no property-changed notification is raised
            // during construction.
            lpmMinimoEletronicaP1 = 0.1f;
            lpmMinimoEletronicaP2 = 0.1f;
            lpmMinimoEletronicaP3 = 0.1f;
            // Each positional value is interpreted by `ConfiguracaoControlador`; this model only
            // supplies the defaults.
            Configuracao = new ConfiguracaoControlador(new Minute(10),
                new Second(1), false,
                new Percent(99), new Metre(1),
                new Millisecond(0), new KilometrePerHour(0.5f),
                true,
                true,
                false,
                true,
                false,
                3);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Casts the base identity value, so reading it throws `InvalidCastException` if the stored
        /// identity is of another type.
        /// </summary>
        public IdentidadeTipoControladorPulverizacao Identidade =>
            (IdentidadeTipoControladorPulverizacao)IdentidadeTipoControlador.Valor;

        #endregion

        #region Variables

        /// <summary>
        /// 604800 seconds is seven days.
        /// </summary>
        private static readonly Second BuscarUltimaSessao = new Second(604800);
        /// <summary>
        /// Minimum time a debounced alarm's unregistered record must last before it is registered;
        /// the comparisons are strict, so exactly 3 s is not enough.
        /// </summary>
        private static readonly Second AlarmTimer = new Second(3);

        // Liquido
        private float lpmTeoricoP1;
        /// <summary>
        /// Together with `lpmTeoricoP1` above, these hold the last theoretical flow that
        /// `LpmTeoricoInterno` computed for each product; `TrocouPosicao` zeroes them while the
        /// controller is off.
        /// </summary>
        private float lpmTeoricoP2;
        private float lpmTeoricoP3;

        // Objetos de apoio
        private long atualizando;

        //Alarmes

        private ApontamentoAlarmeResumidoMsg alarmeFluxoParado;
        /// <summary>
        /// Each field holds the registered record of one alarm, or null when that alarm is not
        /// active; the null check is what keeps an alarm from being registered twice.
        /// </summary>
        private ApontamentoAlarmeResumidoMsg alarmeCapacidadeDoTanque;
        private ApontamentoAlarmeResumidoMsg alarmeVazaoMaxima;
        private ApontamentoAlarmeResumidoMsg alarmeMudaSolucaoGps;
        private ApontamentoAlarmeResumidoMsg alarmeVazaoMinima;
        private ApontamentoAlarmeResumidoMsg alarmeValvulaNaoFecha;
        private ApontamentoAlarmeResumidoMsg alarmeValvulaSemComunicacao;
        private ApontamentoAlarmeResumidoMsg alarmePerdaSinalGps;
        private ApontamentoAlarmeResumidoMsg alarmeDoseForaDaMeta;

        /// <summary>
        /// Records created but not yet registered, used to time a condition; their `Duracao` grows
        /// in `AtualizarDuracaoAlarme` and is compared with `AlarmTimer` before registration.
        /// </summary>
        private ApontamentoAlarmeResumidoMsg alarmeLpmMaximoTemp;
        private ApontamentoAlarmeResumidoMsg alarmeLpmMinimoTemp;
        private ApontamentoAlarmeResumidoMsg alarmeValvulaNaoFechaTemp;
        private ApontamentoAlarmeResumidoMsg alarmeDoseForaDaMetaTemp;

        // Status Eletrônica
        private float consumidoP1;
        /// <summary>
        /// Product consumed since the last position change; `Controlando` adds to these each cycle
        /// and `TrocouPosicao` moves them into the tank and total indicators, then zeroes them.
        /// </summary>
        private float consumidoP2;
        private float consumidoP3;
        /// <summary>
        /// Flow thresholds below which flow counts as stopped; they are scaled by the section-width
        /// factor in the stopped-flow check.
        /// </summary>
        private float lpmMinimoEletronicaP1;
        private float lpmMinimoEletronicaP2;
        private float lpmMinimoEletronicaP3;

        /// <summary>
        /// Quanto já foi consumido de P1 durante o trabalho
        /// </summary>
        protected float ConsumidoP1
        {
            get => consumidoP1;
            // Raises the change notification only when the value really differs; the comparison is
            // exact float equality, so any tiny change still notifies.
            set
            {
                if (consumidoP1 == value)
                {
                    return;
                }

                consumidoP1 = value;
                NotificarPropriedadeAlterada(nameof(ConsumidoP1));
            }
        }

        /// <summary>
        /// Quanto já foi consumido de P2 durante o trabalho
        /// </summary>
        protected float ConsumidoP2
        {
            get => consumidoP2;
            set
            {
                if (consumidoP2 == value)
                {
                    return;
                }

                consumidoP2 = value;
                NotificarPropriedadeAlterada(nameof(ConsumidoP2));
            }
        }

        /// <summary>
        /// Quanto já foi consumido de P3 durante o trabalho
        /// </summary>
        protected float ConsumidoP3
        {
            get => consumidoP3;
            set
            {
                if (consumidoP3 == value)
                {
                    return;
                }

                consumidoP3 = value;
                NotificarPropriedadeAlterada(nameof(ConsumidoP3));
            }
        }

        /// <summary>
        /// Electronic minimum flow for P1, used by the stopped-flow alarm; notifies only when the
        /// value changes, like the consumption properties above.
        /// </summary>
        protected float LpmMinimoEletronicaP1
        {
            get => lpmMinimoEletronicaP1;
            set
            {
                if (lpmMinimoEletronicaP1 == value)
                {
                    return;
                }

                lpmMinimoEletronicaP1 = value;
                NotificarPropriedadeAlterada(nameof(LpmMinimoEletronicaP1));
            }
        }

        protected float LpmMinimoEletronicaP2
        {
            get => lpmMinimoEletronicaP2;
            set
            {
                if (lpmMinimoEletronicaP2 == value)
                {
                    return;
                }

                lpmMinimoEletronicaP2 = value;
                NotificarPropriedadeAlterada(nameof(LpmMinimoEletronicaP2));
            }
        }

        protected float LpmMinimoEletronicaP3
        {
            get => lpmMinimoEletronicaP3;
            set
            {
                if (lpmMinimoEletronicaP3 == value)
                {
                    return;
                }

                lpmMinimoEletronicaP3 = value;
                NotificarPropriedadeAlterada(nameof(LpmMinimoEletronicaP3));
            }
        }

        /// <summary>
        /// Reentrancy flag for `ChecandoAlarmes`, stored as a long so it can be read and written
        /// through `Interlocked`; 1 means a check is running.
        /// </summary>
        private bool Atualizando
        {
            get => Interlocked.Read(ref atualizando) == 1;
            set
            {
                if (Atualizando == value)
                {
                    return;
                }

                // `Convert.ToInt64` turns true into 1 and false into 0, matching the `== 1` test
                // in the getter.
                Interlocked.Exchange(ref atualizando, Convert.ToInt64(value));
                NotificarPropriedadeAlterada(nameof(Atualizando));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets a new theoretical dose on the aggregate sensors, on both the editable and the
        /// published copies, and on every section. Omitted P2 and P3 doses become 0, which turns
        /// off their minimum-flow alarm and their dose-error calculation.
        /// </summary>
        public void TrocarComando(float dose1, float dose2 = 0, float dose3 = 0)
        {
            Sensores.DoseTeoricaP1 = dose1;
            Sensores.DoseTeoricaP2 = dose2;
            Sensores.DoseTeoricaP3 = dose3;

            // Passes true as the second argument whether or not the controller is on, unlike the
            // per-cycle updates in `Controlando`, which pass the controller status.
            SensoresEditavel.DoseTeoricaP1.Atualizar(dose1, true);
            SensoresEditavel.DoseTeoricaP2.Atualizar(dose2, true);
            SensoresEditavel.DoseTeoricaP3.Atualizar(dose3, true);

            // The loop bound comes from the device's section list, so both section sensor lists
            // must have at least that many entries.
            for (var cont = 0; cont < DispositivoControlando.Secoes.Count; cont++)
            {
                SensoresSecao[cont].DoseTeoricaP1 = dose1;
                SensoresSecao[cont].DoseTeoricaP2 = dose2;
                SensoresSecao[cont].DoseTeoricaP3 = dose3;

                SensoresSecaoEditavel[cont].DoseTeoricaP1 = dose1;
                SensoresSecaoEditavel[cont].DoseTeoricaP2 = dose2;
                SensoresSecaoEditavel[cont].DoseTeoricaP3 = dose3;
            }
        }

        /// <summary>
        /// Updates tank levels after a refill and records a refill event. A null argument leaves
        /// that tank unchanged, but an omitted P2 or P3 argument defaults to 0 and sets that tank
        /// to empty.
        /// </summary>
        public async Task AbastecerTanque(float? nivelTanque1, float? nivelTanque2 = 0, float? nivelTanque3 = 0)
        {
            if (nivelTanque1 != null)
            {
                Indicadores.NivelTanqueP1 = (float)nivelTanque1;
            }

            if (nivelTanque2 != null)
            {
                Indicadores.NivelTanqueP2 = (float)nivelTanque2;
            }

            if (nivelTanque3 != null)
            {
                Indicadores.NivelTanqueP3 = (float)nivelTanque3;
            }

            // The event is stamped with the position sensor's time and position and has zero
            // duration, because a refill is a single instant.
            var alarmeResumido = new ApontamentoAlarmeResumidoMsg(
                new IdentidadeApontamentoAlarmeResumido(
                    DispositivoAplicando.Identidade,
                    FabricaIdentidadeAlarmePulverizacao.SistemaAbastecido,
                    CoarseSolribexEpochDateTime.FromDateTime(
                        StatusControlador.SensorPosicao.DataHora.ToLocalDateTime())),
                SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao,
                new Second(0), 0);
            // Registers the refill record for the applying device; the session update below waits
            // until this finishes.
            await ServicoApontamentoAlarmeResumido
                .Cadastrar(Bus, DispositivoAplicando.Identidade.IdentidadeDispositivo, alarmeResumido)
                .WithSync();

            // Runs after the record is registered; `AlterarSessaoDeTrabalho` is defined elsewhere,
            // and here it receives true.
            AlterarSessaoDeTrabalho(true);
        }

        #endregion

        #region Private Methods

        #region Protected Methods

        /// <summary>
        /// Points both the continuous layer and the summarized continuous layer of the map at P1's
        /// dose error and gives both the same legend instance.
        /// </summary>
        protected override async Task InicializarMapaEspecifico(IdentidadeMapa mapaIdentidade,
            CancellationToken cancellationToken)
        {
            await this.TrocarLayerContinua(mapaIdentidade, FabricaIdentidadeSensorPulverizacao.ErroDaDoseP1,
                cancellationToken).WithSync();
            // Built once and sent to both layers, so both display the dose error with the same
            // legend settings.
            var legenda = new LegendaDesvioPadrao(0, 5);
            await Bus.Send(new AlterarLegendaImutavel(LayerContinua, legenda), cancellationToken).WithSync();

            await this.TrocarLayerContinuaResumida(mapaIdentidade, FabricaIdentidadeSensorPulverizacao.ErroDaDoseP1,
                cancellationToken).WithSync();
            await Bus.Send(new AlterarLegendaImutavel(LayerContinuaResumida, legenda),
                cancellationToken).WithSync();
        }

        /// <summary>
        /// Nothing is torn down for the map when it finishes, so this override completes at once.
        /// </summary>
        protected override Task FinalizarMapaEspecifico(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Na qui que implementamos as ações desejadas pelo controlador quando ele for finalizado
        /// </summary>
        protected override Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            // Completes at once; no extra action is taken when the controller finishes.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Devolve o lpm pra que os valores sejam calculados como certo na hora de enviar o comando
        /// e usa o método para calcular o lpm teórico para cada P.
        /// </summary>
        protected float LpmTeoricoP1()
        {
            // When the controller is off, the theoretical flow is 0, and the cached field is left
            // as it was.
            if (StatusControladorEditavel.Status == false)
            {
                return 0;
            }

            // Clamps the result to this product's configured minimum and maximum flow; the field
            // keeps the last value handed out.
            lpmTeoricoP1 = LpmTeoricoInterno(SensoresEditavel.DoseTeoricaP1.Valor, ParametrosEditaveis.VazaoMinimoP1.Value, ParametrosEditaveis.VazaoMaximoP1.Value);

            return lpmTeoricoP1;
        }

        protected float LpmTeoricoP2()
        {
            if (StatusControladorEditavel.Status == false)
            {
                return 0;
            }

            lpmTeoricoP2 = LpmTeoricoInterno(SensoresEditavel.DoseTeoricaP2.Valor, ParametrosEditaveis.VazaoMinimoP2.Value, ParametrosEditaveis.VazaoMaximoP2.Value);

            return lpmTeoricoP2;
        }

        protected float LpmTeoricoP3()
        {
            if (StatusControladorEditavel.Status == false)
            {
                return 0;
            }

            lpmTeoricoP3 = LpmTeoricoInterno(SensoresEditavel.DoseTeoricaP3.Valor, ParametrosEditaveis.VazaoMinimoP3.Value, ParametrosEditaveis.VazaoMaximoP3.Value);

            return lpmTeoricoP3;
        }

        // Thread Principal
        protected override Task Controlando()
        {
            // Consumption since the previous cycle: each product's measured flow (L/min) times the
            // minutes elapsed, while the controller is on.
            if (StatusControladorEditavel.Status)
            {
                // The time difference's value is divided by 60 to give minutes; for example, 2 s
                // between cycles at 30 L/min adds 30 × 2 / 60 = 1 L.
                var minutos = (StatusControladorEditavel.DataHora - StatusControlador.DataHora).Value / 60;
                ConsumidoP1 += SensoresEditavel.VazaoLpmP1.Valor * minutos;
                ConsumidoP2 += SensoresEditavel.VazaoLpmP2.Valor * minutos;
                ConsumidoP3 += SensoresEditavel.VazaoLpmP3.Valor * minutos;
            }

            // For each section, copies the current speed, converts the section's flow and width
            // into a real dose through `CalcularDose`, and derives the dose error.
            for (var cont = 0; cont < DispositivoControlando.Secoes.Count; cont++)
            {
                // The error is (real − theoretical) / theoretical × 100, so a real dose of 110
                // against 100 gives +10%. It is forced to 0 when the aggregate theoretical dose is
                // 0, which avoids dividing by zero.
                SensoresSecaoEditavel[cont].Velocidade = StatusControladorEditavel.SensorPosicao.Velocidade.Value;

                //Dose real p1
                SensoresSecaoEditavel[cont].DoseRealP1 =
                    CalcularDose(SensoresSecaoEditavel[cont].VazaoLpmP1.Value,
                        DispositivoControlando.Secoes[cont].Largura.Value);
                SensoresSecaoEditavel[cont].DoseRealP2 =
                    CalcularDose(SensoresSecaoEditavel[cont].VazaoLpmP2.Value,
                        DispositivoControlando.Secoes[cont].Largura.Value);
                SensoresSecaoEditavel[cont].DoseRealP3 =
                    CalcularDose(SensoresSecaoEditavel[cont].VazaoLpmP3.Value,
                        DispositivoControlando.Secoes[cont].Largura.Value);

                //Erro P1
                SensoresSecaoEditavel[cont].ErroDaDoseP1 = SensoresEditavel.DoseTeoricaP1.Valor != 0
                    ? (SensoresSecaoEditavel[cont].DoseRealP1 - SensoresSecaoEditavel[cont].DoseTeoricaP1) /
                      SensoresSecaoEditavel[cont].DoseTeoricaP1 * 100
                    : 0;
                SensoresSecaoEditavel[cont].ErroDaDoseP2 = SensoresEditavel.DoseTeoricaP2.Valor != 0
                    ? (SensoresSecaoEditavel[cont].DoseRealP2 - SensoresSecaoEditavel[cont].DoseTeoricaP2) /
                      SensoresSecaoEditavel[cont].DoseTeoricaP2 * 100
                    : 0;
                SensoresSecaoEditavel[cont].ErroDaDoseP3 = SensoresEditavel.DoseTeoricaP3.Valor != 0
                    ? (SensoresSecaoEditavel[cont].DoseRealP3 - SensoresSecaoEditavel[cont].DoseTeoricaP3) /
                      SensoresSecaoEditavel[cont].DoseTeoricaP3 * 100
                    : 0;

                // Only sections that are switched on feed the aggregate sensors; each active
                // section is passed to `Atualizar` in turn, together with the controller's on or
                // off status.
                if (StatusControladorEditavel.Secoes[cont].Status)
                {
                    SensoresEditavel.Velocidade.Atualizar(SensoresSecaoEditavel[cont].Velocidade.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseTeoricaP1.Atualizar(
                        SensoresSecaoEditavel[cont].DoseTeoricaP1.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseRealP1.Atualizar(SensoresSecaoEditavel[cont].DoseRealP1.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.ErroDaDoseP1.Atualizar(SensoresSecaoEditavel[cont].ErroDaDoseP1.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.PressaoBarP1.Atualizar(SensoresSecaoEditavel[cont].PressaoBarP1.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseTeoricaP2.Atualizar(
                        SensoresSecaoEditavel[cont].DoseTeoricaP2.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseRealP2.Atualizar(SensoresSecaoEditavel[cont].DoseRealP2.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.ErroDaDoseP2.Atualizar(SensoresSecaoEditavel[cont].ErroDaDoseP2.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.PressaoBarP2.Atualizar(SensoresSecaoEditavel[cont].PressaoBarP2.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseTeoricaP3.Atualizar(
                        SensoresSecaoEditavel[cont].DoseTeoricaP3.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.DoseRealP3.Atualizar(SensoresSecaoEditavel[cont].DoseRealP3.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.ErroDaDoseP3.Atualizar(SensoresSecaoEditavel[cont].ErroDaDoseP3.Value,
                        StatusControladorEditavel.Status);
                    SensoresEditavel.PressaoBarP3.Atualizar(SensoresSecaoEditavel[cont].PressaoBarP3.Value,
                        StatusControladorEditavel.Status);
                }

                // Adds a sample to the line history once for each section per cycle while the
                // controller is on, whether or not that section is active.
                if (StatusControladorEditavel.Status)
                {
                    SensoresEditavelLinha.AdicionarValor(SensoresEditavel);
                }
            }

            return Task.CompletedTask;
        }

        protected override async Task ChecandoAlarmes()
        {
            // A check already in progress makes this call return at once, so two checks never
            // change the alarm fields at the same time.
            if (Atualizando)
            {
                return;
            }

            // The finally block below clears the flag even when registering or removing an alarm
            // throws, so later checks are not blocked for good.
            Atualizando = true;

            try
            {
                // Must run first: the debounced alarms below compare `Duracao` with `AlarmTimer`,
                // and this call brings those durations up to the current time.
                AtualizarDuracaoAlarme();

                //PERDA DE SINAL DE GPS
                if (StatusControladorEditavel.SensorPosicao.Qualidade == QualidadeGps.Invalida)
                {
                    // Immediate alarm: it registers the first time the GPS fix is invalid and is
                    // not delayed by `AlarmTimer`.
                    if (alarmePerdaSinalGps == null)
                    {
                        alarmePerdaSinalGps = await CadastarAlarmeResumidoComErro(
                            FabricaIdentidadeAlarmePulverizacao.PerdaSinalGps).NoSync();
                    }
                }
                else
                {
                    if (alarmePerdaSinalGps != null)
                    {
                        // The field is cleared before the await, so if removal fails the next loss
                        // of signal registers a new record instead of reusing a stale one.
                        var alarm = alarmePerdaSinalGps;
                        alarmePerdaSinalGps = null;
                        await DescadastarAlarmeResumidoComErroBanco(alarm).NoSync();
                    }
                }

                //MUDANÇA SOLUÇÃO GPS
                if (StatusControladorEditavel.SensorPosicao.Qualidade != StatusControlador.SensorPosicao.Qualidade)
                {
                    // Compares the new fix quality with the one from the previous status, so the
                    // alarm stays set only while quality keeps changing from one check to the
                    // next.
                    if (alarmeMudaSolucaoGps == null)
                    {
                        alarmeMudaSolucaoGps =
                            await CadastarAlarmeResumidoComErro(FabricaIdentidadeAlarmePulverizacao.MudaSolucaoGps).NoSync();
                    }
                }
                else
                {
                    if (alarmeMudaSolucaoGps != null)
                    {
                        var alarm = alarmeMudaSolucaoGps;
                        alarmeMudaSolucaoGps = null;
                        await DescadastarAlarmeResumidoComErroBanco(alarm).NoSync();
                    }
                }

                //NIVEL DO TANQUE
                if (Indicadores.NivelTanqueP1 <
                    Parametros.PorcentagemNivelTanqueP1 * Parametros.TanqueP1 / 100 ||
                    Indicadores.NivelTanqueP2 <
                    Parametros.PorcentagemNivelTanqueP2 * Parametros.TanqueP2 / 100 ||
                    Indicadores.NivelTanqueP3 < Parametros.PorcentagemNivelTanqueP3 * Parametros.TanqueP3 / 100)
                {
                    // Triggers when any tank is below its configured percentage of capacity; for
                    // example, 10% of a 2000 L tank means a level under 200 L.
                    if (alarmeCapacidadeDoTanque == null)
                    {
                        alarmeCapacidadeDoTanque =
                            await CadastarAlarmeResumidoComErro(FabricaIdentidadeAlarmePulverizacao.CapacidadeDoTanque).NoSync();
                    }
                }
                else
                {
                    if (alarmeCapacidadeDoTanque != null)
                    {
                        var alarm = alarmeCapacidadeDoTanque;
                        alarmeCapacidadeDoTanque = null;
                        await DescadastarAlarmeResumidoComErroBanco(alarm).NoSync();
                    }
                }

                // dispara
                var valorLpmMax = false;
                var valorLpmMin = false;

                // The factor stays 1 when return is calibrated. Otherwise it is the ratio of
                // section width to total width, which scales every flow limit below; for example,
                // 12 m of 24 m gives 0.5, so a 40 L/min maximum becomes 20.
                var fatorLargura = 1f;
                if (Parametros.RetornoCalibradoP1 != true)
                {
                    fatorLargura = (float)(LarguraSecoess.Value / Largura.Value);
                }

                // A maximum of 0 or less disables that product's maximum-flow test.
                if ((SensoresEditavel.VazaoLpmP1.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP1 &&
                     ParametrosEditaveis.VazaoMaximoP1 > 0) ||
                    (SensoresEditavel.VazaoLpmP2.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP2 &&
                     ParametrosEditaveis.VazaoMaximoP2 > 0) ||
                    (SensoresEditavel.VazaoLpmP3.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP3 &&
                     ParametrosEditaveis.VazaoMaximoP3 > 0))
                {
                    valorLpmMax = true;
                }

                // A product takes part in the minimum-flow test only while its theoretical dose is
                // above 0, so a product that is not being applied never raises it.
                if (SensoresEditavel.VazaoLpmP1.Valor < fatorLargura * ParametrosEditaveis.VazaoMinimoP1 &&
                    SensoresEditavel.DoseTeoricaP1.Valor > 0 ||
                    SensoresEditavel.VazaoLpmP2.Valor < fatorLargura * ParametrosEditaveis.VazaoMinimoP2 &&
                    SensoresEditavel.DoseTeoricaP2.Valor > 0 ||
                    SensoresEditavel.VazaoLpmP3.Valor < fatorLargura * ParametrosEditaveis.VazaoMinimoP3 &&
                    SensoresEditavel.DoseTeoricaP3.Valor > 0)
                {
                    valorLpmMin = true;
                }

                //// ALARMES

                //// LPM MAXIMO E MINIMO
                //LPM maximo (pode por lpm para todos)
                if (StatusControladorEditavel.Status && valorLpmMax)
                {
                    // The first detection only creates an unregistered record. Registration needs
                    // a later check in which the condition still holds and the record's duration
                    // is over `AlarmTimer`, so a brief spike raises nothing.
                    if (alarmeLpmMaximoTemp == null)
                    {
                        alarmeLpmMaximoTemp = CriarAlarmeResumido(FabricaIdentidadeAlarmePulverizacao.VazaoMaxima);
                    }
                    else if (alarmeVazaoMaxima == null && alarmeLpmMaximoTemp.Duracao > AlarmTimer)
                    {
                        // Registers the same record that timed the condition, so the registered
                        // alarm keeps its original start time.
                        alarmeVazaoMaxima = await CadastarAlarmeResumido(alarmeLpmMaximoTemp).NoSync();
                    }
                }
                else
                {
                    // Any break in the condition, or switching the controller off, discards the
                    // timing record, so the `AlarmTimer` wait starts over next time.
                    alarmeLpmMaximoTemp = null;
                    if (alarmeVazaoMaxima != null)
                    {
                        var alarm = alarmeVazaoMaxima;
                        alarmeVazaoMaxima = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }

                // LPM minimo
                if (StatusControladorEditavel.Status && valorLpmMin)
                {
                    if (alarmeLpmMinimoTemp == null)
                    {
                        alarmeLpmMinimoTemp = CriarAlarmeResumido(FabricaIdentidadeAlarmePulverizacao.VazaoMinima);
                    }
                    else if (alarmeVazaoMinima == null && alarmeLpmMinimoTemp.Duracao > AlarmTimer)
                    {
                        alarmeVazaoMinima = await CadastarAlarmeResumido(alarmeLpmMinimoTemp).NoSync();
                    }
                }
                else
                {
                    alarmeLpmMinimoTemp = null;
                    if (alarmeVazaoMinima != null)
                    {
                        var alarm = alarmeVazaoMinima;
                        alarmeVazaoMinima = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }

                //FLUXO PARADO
                if (StatusControladorEditavel.Status && alarmeVazaoMinima != null)
                {
                    // Evaluated only while the controller is on and the minimum-flow alarm is
                    // already registered. A product counts as stopped below its electronic minimum
                    // times the width factor; with the 0.1 defaults and a factor of 1, that means
                    // under 0.1 L/min.
                    if (SensoresEditavel.VazaoLpmP1.Valor < fatorLargura * LpmMinimoEletronicaP1 ||
                        SensoresEditavel.VazaoLpmP2.Valor < fatorLargura * LpmMinimoEletronicaP2 ||
                        SensoresEditavel.VazaoLpmP3.Valor < fatorLargura * LpmMinimoEletronicaP3)
                    {
                        if (alarmeFluxoParado == null)
                        {
                            alarmeFluxoParado = await CadastarAlarmeResumido(
                                FabricaIdentidadeAlarmePulverizacao.FluxoParado).NoSync();
                        }
                    }
                    else
                    {
                        if (alarmeFluxoParado != null)
                        {
                            var alarm = alarmeFluxoParado;
                            alarmeFluxoParado = null;
                            await DescadastarAlarmeResumido(alarm).NoSync();
                        }
                    }
                }
                else
                {
                    // When the minimum-flow alarm is not registered, or the controller is off, any
                    // stopped-flow record is removed.
                    if (alarmeFluxoParado != null)
                    {
                        var alarm = alarmeFluxoParado;
                        alarmeFluxoParado = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }

                // VALVULA NÃO FECHA
                if (StatusControladorEditavel.Status == false &&
                    (SensoresEditavel.VazaoLpmP1.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP1 &&
                     ParametrosEditaveis.VazaoMaximoP1 > 0 ||
                     SensoresEditavel.VazaoLpmP2.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP2 &&
                     ParametrosEditaveis.VazaoMaximoP2 > 0 ||
                     SensoresEditavel.VazaoLpmP3.Valor > fatorLargura * ParametrosEditaveis.VazaoMaximoP3 &&
                     ParametrosEditaveis.VazaoMaximoP3 > 0))
                {
                    // Controller off with flow above a product's maximum; this uses the same
                    // debounce as the flow alarms.
                    if (alarmeValvulaNaoFechaTemp == null)
                    {
                        alarmeValvulaNaoFechaTemp =
                            CriarAlarmeResumido(FabricaIdentidadeAlarmePulverizacao.ValvulaNaoFecha);
                    }
                    else
                    {
                        // The record is also shared with the stricter any-flow check further down,
                        // so whichever of the two checks runs first may create or register it.
                        if (alarmeValvulaNaoFecha == null && alarmeValvulaNaoFechaTemp.Duracao > AlarmTimer)
                        {
                            alarmeValvulaNaoFecha = await CadastarAlarmeResumido(alarmeValvulaNaoFechaTemp).NoSync();
                        }
                    }
                }
                // While off, the record is kept or dropped by the check for any flow below, which
                // shares it.
                else if (StatusControladorEditavel.Status)
                {
                    // With the controller on, the valve is expected to be open, so the timing
                    // record is dropped and any registered alarm is removed.
                    alarmeValvulaNaoFechaTemp = null;
                    if (alarmeValvulaNaoFecha != null)
                    {
                        var alarm = alarmeValvulaNaoFecha;
                        alarmeValvulaNaoFecha = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }

                // DOSE FORA DA META
                if (StatusControlador.SensorPosicao.Velocidade.Value > 0.01f && StatusControladorEditavel.Status &&
                    (SensoresEditavel.ErroDaDoseP1.Valor > MetasSensor.ErroDaDoseP1.Desvio ||
                     SensoresEditavel.ErroDaDoseP1.Valor < -MetasSensor.ErroDaDoseP1.Desvio ||
                     SensoresEditavel.ErroDaDoseP2.Valor > MetasSensor.ErroDaDoseP2.Desvio ||
                     SensoresEditavel.ErroDaDoseP2.Valor < -MetasSensor.ErroDaDoseP2.Desvio ||
                     SensoresEditavel.ErroDaDoseP3.Valor > MetasSensor.ErroDaDoseP3.Desvio ||
                     SensoresEditavel.ErroDaDoseP3.Valor < -MetasSensor.ErroDaDoseP3.Desvio))
                {
                    // Triggers only when the previous status showed speed above 0.01 with the
                    // controller on, and any product's error is outside ±`Desvio`; for example, a
                    // `Desvio` of 10 with an error of −12 triggers.
                    if (alarmeDoseForaDaMetaTemp == null)
                    {
                        alarmeDoseForaDaMetaTemp = CriarAlarmeResumido(FabricaIdentidadeAlarmePulverizacao.DoseForaDaMeta);
                    }
                    else
                    {
                        if (alarmeDoseForaDaMeta == null && alarmeDoseForaDaMetaTemp.Duracao > AlarmTimer)
                        {
                            alarmeDoseForaDaMeta = await CadastarAlarmeResumido(alarmeDoseForaDaMetaTemp).NoSync();
                        }
                    }
                }
                else
                {
                    // The registered record's duration is updated each check, but this timing
                    // record is discarded whenever the condition clears.
                    alarmeDoseForaDaMetaTemp = null;
                    if (alarmeDoseForaDaMeta != null)
                    {
                        var alarm = alarmeDoseForaDaMeta;
                        alarmeDoseForaDaMeta = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }

                // VALVULA NÃO FECHA DESLIGADOS
                if (StatusControladorEditavel.Status == false &&
                    (SensoresEditavel.VazaoLpmP1.Valor > 0.1f || SensoresEditavel.VazaoLpmP2.Valor > 0.1f || SensoresEditavel.VazaoLpmP3.Valor > 0.1f))
                {
                    // Controller off and any product flowing above 0.1 L/min, with no width
                    // scaling. This uses the same timing and registered fields as the maximum-flow
                    // valve check above.
                    if (alarmeValvulaNaoFechaTemp == null)
                    {
                        alarmeValvulaNaoFechaTemp =
                            CriarAlarmeResumido(FabricaIdentidadeAlarmePulverizacao.ValvulaNaoFecha);
                    }
                    else
                    {
                        if (alarmeValvulaNaoFecha == null && alarmeValvulaNaoFechaTemp.Duracao > AlarmTimer)
                        {
                            alarmeValvulaNaoFecha = await CadastarAlarmeResumido(alarmeValvulaNaoFechaTemp).NoSync();
                        }
                    }
                }
                else
                {
                    // This branch also runs while the controller is on, clearing the shared record
                    // once more after the block above has cleared it.
                    alarmeValvulaNaoFechaTemp = null;
                    if (alarmeValvulaNaoFecha != null)
                    {
                        var alarm = alarmeValvulaNaoFecha;
                        alarmeValvulaNaoFecha = null;
                        await DescadastarAlarmeResumido(alarm).NoSync();
                    }
                }
            }
            finally
            {
                // Always reset, so the next call to `ChecandoAlarmes` can run.
                Atualizando = false;
            }
        }

        protected override async Task TrocouPosicao(CancellationToken cancellationToken)
        {
            // Checks that a work session exists before its times and indicators are read below.
            Requires.NotNull(SessaoDeTrabalho, nameof(SessaoDeTrabalho));

            // Lets the base class process the new position first, so `StatusControlador` reflects
            // it when consumption and area are booked below.
            await base.TrocouPosicao(cancellationToken).WithSync();

            // Consumption is moved into the indicators only while the controller is on; while it
            // is off, the accumulated values stay until the next on-position.
            if (StatusControlador.Status)
            {
                // Tank level never goes below zero; for example, 50 L left with 80 L consumed
                // leaves 0.
                Indicadores.NivelTanqueP1 = Indicadores.NivelTanqueP1 - ConsumidoP1
                                            < 0
                    ? 0
                    : Indicadores.NivelTanqueP1 - ConsumidoP1;
                Indicadores.NivelTanqueP2 = Indicadores.NivelTanqueP2 - ConsumidoP2
                                            < 0
                    ? 0
                    : Indicadores.NivelTanqueP2 - ConsumidoP2;
                Indicadores.NivelTanqueP3 = Indicadores.NivelTanqueP3 - ConsumidoP3
                                            < 0
                    ? 0
                    : Indicadores.NivelTanqueP3 - ConsumidoP3;

                // Totals take the full consumption, even when the tank level was clamped above.
                Indicadores.TotalAplicadoP1 = Indicadores.TotalAplicadoP1 + ConsumidoP1;
                Indicadores.TotalAplicadoP2 = Indicadores.TotalAplicadoP2 + ConsumidoP2;
                Indicadores.TotalAplicadoP3 = Indicadores.TotalAplicadoP3 + ConsumidoP3;
                // Adds the area from the current status, converted to hectares, on each position
                // change while the controller is on.
                Indicadores.AreaTrabalhada = Indicadores.AreaTrabalhada +
                                             (float)StatusControlador.Area.ToHectare().Value;

                // Zeroing after booking makes each litre count exactly once in both the tank level
                // and the totals.
                ConsumidoP1 = 0;
                ConsumidoP2 = 0;
                ConsumidoP3 = 0;
            }
            else
            {
                // Runs once for each section, and each pass zeroes the three cached theoretical
                // flows.
                for (var cont = 0; cont < SensoresSecaoEditavel.Count; cont++)
                {
                    lpmTeoricoP1 = 0;
                    lpmTeoricoP2 = 0;
                    lpmTeoricoP3 = 0;
                }
            }

            // Atualiza os indicadores.
            Indicadores.PorcentagemQualidade = PorcentagemQualidade;

            // Working and travel times come from the work session; travel time is the sum of the
            // before, during and after periods.
            Indicadores.TempoTrabalhado = SessaoDeTrabalho.TempoTrabalhado.Value;
            Indicadores.TempoTranslado = (SessaoDeTrabalho.TempoTransladoAntesTrabalho +
                                          SessaoDeTrabalho.TempoTransladoDepoisTrabalho +
                                          SessaoDeTrabalho.TempoTransladoDuranteTrabalho).Value;
            Indicadores.TempoTrabalhado = SessaoDeTrabalho.TempoTrabalhado.Value;
            Indicadores.TempoTranslado = (SessaoDeTrabalho.TempoTransladoAntesTrabalho +
                                          SessaoDeTrabalho.TempoTransladoDuranteTrabalho +
                                          SessaoDeTrabalho.TempoTransladoDepoisTrabalho).Value;
            Indicadores.TempoParado = (SessaoDeTrabalho.TempoParadoAntesTrabalho +
                                       SessaoDeTrabalho.TempoParadoDuranteTrabalho +
                                       SessaoDeTrabalho.TempoParadoDepoisTrabalho).Value;

            // Dividing by a time in seconds and multiplying by 3600 gives area per hour; for
            // example, 10 ha over 7200 s gives 5. This value uses the meta-ok working time, and
            // the guard returns 0 when that time is 0.
            Indicadores.RendimentoQualidade = TempoTrabalhadoMetaOk.Value > 0
                ? Indicadores.AreaTrabalhada * 3600 / TempoTrabalhadoMetaOk.Value
                : 0;
            // Same rate, using the total working time.
            Indicadores.RendimentoTrabalhado = Indicadores.TempoTrabalhado > 0
                ? Indicadores.AreaTrabalhada * 3600 /
                  Indicadores.TempoTrabalhado
                : 0;
            // Same rate over working, travel and stopped time combined; it is 0 when their sum is
            // not positive.
            Indicadores.RendimentoTotal = Indicadores.TempoTrabalhado + Indicadores.TempoTranslado
                                              + Indicadores.TempoParado > 0
                ? (Indicadores.AreaTrabalhada * 3600) /
                  (Indicadores.TempoTrabalhado +
                   Indicadores.TempoTranslado +
                   Indicadores.TempoParado)
                : 0;

            //Retorna os indicadores para trabalhar
            SessaoDeTrabalho.ColecaoValorIndicador = ServicoIndicadorPulverizacao.ObterColecao(Indicadores);

            // Calls the base again after the indicator collection has been stored on the session.
            await base.TrocouPosicao(cancellationToken).WithSync();
        }

        protected override async Task ConfiguracaoEletronicaControladorAlterada()
        {
            // Brings the open record's duration up to the current time before deciding whether to
            // keep it.
            if (alarmeValvulaSemComunicacao != null)
            {
                alarmeValvulaSemComunicacao.Duracao = StatusControlador.DataHora - alarmeValvulaSemComunicacao.Identidade.DataHora;
            }

            // Lógica para alarme de verificação do hardware.
            if (Configurado == false)
            {
                // Immediate alarm: it is registered as soon as the electronics report that they
                // are not configured.
                if (alarmeValvulaSemComunicacao == null)
                {
                    alarmeValvulaSemComunicacao =
                        await CadastarAlarmeResumidoComErro(FabricaIdentidadeAlarmePulverizacao
                            .ValvulaSemComunicacao).NoSync();
                }
            }
            else if (alarmeValvulaSemComunicacao != null)
            {
                // Cleared before the await, as with the other immediate alarms.
                var alarm = alarmeValvulaSemComunicacao;
                alarmeValvulaSemComunicacao = null;
                await DescadastarAlarmeResumidoComErroBanco(alarm).NoSync();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Forwards to the base `CadastarAlarmeResumido` and returns the registered record, which
        /// the caller stores in its alarm field.
        /// </summary>
        private async Task<ApontamentoAlarmeResumidoMsg> CadastarAlarmeResumidoComErro(
            IdentidadeAlarme identidadeAlarme)
        {
            return await CadastarAlarmeResumido(identidadeAlarme).NoSync();
        }

        /// <summary>
        /// Forwards to the base removal and returns its result; the callers here ignore that
        /// result.
        /// </summary>
        private async Task<bool> DescadastarAlarmeResumidoComErroBanco(ApontamentoAlarmeResumidoMsg alarmeResumido)
        {
            return await DescadastarAlarmeResumido(alarmeResumido).NoSync();
        }

        /// <summary>
        /// Sets each open record's `Duracao` to the current status time minus the time stamped in
        /// its identity, skipping null records. This covers both the timing records and most
        /// registered ones.
        /// </summary>
        private void AtualizarDuracaoAlarme()
        {
            if (alarmeLpmMaximoTemp.IsNull() == false)
            {
                alarmeLpmMaximoTemp.Duracao = StatusControlador.DataHora - alarmeLpmMaximoTemp.Identidade.DataHora;
            }

            if (alarmeLpmMinimoTemp.IsNull() == false)
            {
                alarmeLpmMinimoTemp.Duracao = StatusControlador.DataHora - alarmeLpmMinimoTemp.Identidade.DataHora;
            }

            if (alarmeValvulaNaoFechaTemp.IsNull() == false)
            {
                alarmeValvulaNaoFechaTemp.Duracao =
                    StatusControlador.DataHora - alarmeValvulaNaoFechaTemp.Identidade.DataHora;
            }

            if (alarmeDoseForaDaMeta.IsNull() == false)
            {
                alarmeDoseForaDaMeta.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMeta.Identidade.DataHora;
            }

            if (alarmeFluxoParado.IsNull() == false)
            {
                alarmeFluxoParado.Duracao = StatusControlador.DataHora - alarmeFluxoParado.Identidade.DataHora;
            }

            if (alarmeCapacidadeDoTanque.IsNull() == false)
            {
                alarmeCapacidadeDoTanque.Duracao =
                    StatusControlador.DataHora - alarmeCapacidadeDoTanque.Identidade.DataHora;
            }

            if (alarmeVazaoMaxima.IsNull() == false)
            {
                alarmeVazaoMaxima.Duracao = StatusControlador.DataHora - alarmeVazaoMaxima.Identidade.DataHora;
            }

            if (alarmeMudaSolucaoGps.IsNull() == false)
            {
                alarmeMudaSolucaoGps.Duracao = StatusControlador.DataHora - alarmeMudaSolucaoGps.Identidade.DataHora;
            }

            if (alarmeVazaoMinima.IsNull() == false)
            {
                alarmeVazaoMinima.Duracao = StatusControlador.DataHora - alarmeVazaoMinima.Identidade.DataHora;
            }

            if (alarmeValvulaNaoFecha.IsNull() == false)
            {
                alarmeValvulaNaoFecha.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFecha.Identidade.DataHora;
            }

            if (alarmeValvulaSemComunicacao.IsNull() == false)
            {
                alarmeValvulaSemComunicacao.Duracao =
                    StatusControlador.DataHora - alarmeValvulaSemComunicacao.Identidade.DataHora;
            }

            if (alarmePerdaSinalGps.IsNull() == false)
            {
                alarmePerdaSinalGps.Duracao = StatusControlador.DataHora - alarmePerdaSinalGps.Identidade.DataHora;
            }

            if (alarmeDoseForaDaMetaTemp.IsNull() == false)
            {
                alarmeDoseForaDaMetaTemp.Duracao =
                    StatusControlador.DataHora - alarmeDoseForaDaMetaTemp.Identidade.DataHora;
            }
        }

        /// <summary>
        /// Theoretical flow in L/min for a dose per hectare, at the current speed, over the
        /// compatible width, then clamped between `min` and `max`.
        /// </summary>
        private float LpmTeoricoInterno(float dose, float min, float max)
        {
            // With calibrated return, the full width is used and the limits are left as given.
            double larguraSecoesCompativel = Largura.Value;
            if (Parametros.RetornoCalibradoP1 != true)
            {
                // Without calibrated return, the section width is used instead, and both limits
                // are scaled by section width over total width, as with `fatorLargura` in the
                // alarm checks.
                larguraSecoesCompativel = LarguraSecoess.Value;
                var fator = larguraSecoesCompativel / Largura.Value;
                min = (float)(fator * min);
                max = (float)(fator * max);
            }

            // Dose × m/s × 60 × width / 10000 gives L/min, because a hectare is 10000 m²; for
            // example, 100 × 2 m/s × 60 × 20 m / 10000 = 24.
            var lpm = (float)(dose * StatusControlador.SensorPosicao.Velocidade.ToMetrePerSecond().Value * 60 *
                              larguraSecoesCompativel / 10000);

            // A zero result, such as when the machine is standing still, is not raised to the
            // minimum.
            if (lpm < min && lpm > 0)
            {
                lpm = min;
            }

            // A maximum of 0 or less means no upper limit; with a maximum of 20, the 24 above
            // becomes 20.
            if (lpm > max && max > 0)
            {
                lpm = max;
            }

            return lpm;
        }

        #endregion

        #endregion
    }
}
