/*
 * Models one liquid product for a simulated application controller. It turns ground speed and the
 * width of the active sections into a theoretical flow, and turns measured flow into real dose,
 * dose error and tank consumption. It also derives flow and tank warnings. Every setter raises
 * PropertyChanged for itself and for each computed property that reads it, and status and valve
 * changes are passed on through the two injected commands. AtualizarLitrosPorMinutoTeorico must
 * run before dose can be measured, because it stores the speed that AtualizarDosagemAplicada and
 * the recalculation hooks read; until then the speed stays at its default and the real dose stays
 * zero.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Speed;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;

public partial class SimulacaoProduto : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public required int NumeroProduto
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(NumeroProduto));
        }
    }

    public required string Nome
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Nome));
        }
    } = string.Empty;

    public required int QuantidadeBicos
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(QuantidadeBicos));
        }
    }

    public required IdentidadeComponente? IdentidadeControladorFluxoPrincipal
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnIdentidadeControladorFluxoPrincipalChanged();
            OnPropertyChanged(nameof(IdentidadeControladorFluxoPrincipal));
        }
    }

    public required IdentidadeComponente? IdentidadeValvulaGeral
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnIdentidadeValvulaGeralChanged();
            OnPropertyChanged(nameof(IdentidadeValvulaGeral));
        }
    }

    public required ICommand ComandoAlterarStatusValvulaGeral
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ComandoAlterarStatusValvulaGeral));
        }
    }

    public required ICommand ComandoAtualizarFluxoPrincipal
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ComandoAtualizarFluxoPrincipal));
        }
    }

    public required bool InverterValvula
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(InverterValvula));
        }
    }

    public required bool RetornoCalibrado
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(RetornoCalibrado));
        }
    }

    /// <summary>
    /// StatusDose is raised here as well because the colour depends on these limits and not only on
    /// ErroDaDose.
    /// </summary>
    public required MetaSensor MetaErroDose
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(StatusDose));
            OnMetaErroDoseChanged();
            OnPropertyChanged(nameof(MetaErroDose));
        }
    }

    public required double Largura
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Largura));
        }
    }

    /// <summary>
    /// Turning Status on or off changes every warning that includes Status. OnStatusChanged runs
    /// before Status itself is announced, so listeners can see the commands' effects before the
    /// Status notification.
    /// </summary>
    public bool Status
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoEletronica));
            OnPropertyChanged(nameof(AvisoVazaoMinimaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoMaximaAtingido));
            OnPropertyChanged(nameof(AvisoVazao));
            OnPropertyChanged(nameof(AvisoVazaoMinimaAtingido));
            OnStatusChanged();
            OnPropertyChanged(nameof(Status));
        }
    } = false;

    public bool StatusValvulaGeral
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnStatusValvulaGeralChanged();
            OnPropertyChanged(nameof(StatusValvulaGeral));
        }
    } = false;

    public float DoseTeorica
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnDoseTeoricaChanged();
            OnPropertyChanged(nameof(DoseTeorica));
        }
    }

    public float DoseReal
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DoseReal));
        }
    }

    public float ErroDaDose
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(StatusDose));
            OnPropertyChanged(nameof(ErroDaDose));
        }
    }

    /// <summary>
    /// Computed on every read, so it needs no field. It is refreshed through the ErroDaDose and
    /// MetaErroDose setters.
    /// </summary>
    public CorStatus StatusDose => VerificarErroDose(ErroDaDose);

    public float LitrosPorMinutoAtual
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaAtingido));
            OnPropertyChanged(nameof(AvisoVazao));
            OnPropertyChanged(nameof(AvisoVazaoMinimaAtingido));
            OnPropertyChanged(nameof(LitrosPorMinutoAtual));
        }
    }

    public float LitrosPorMinutoTeorico
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoEletronica));
            OnPropertyChanged(nameof(AvisoVazaoMinimaEletronicaAtingido));
            OnPropertyChanged(nameof(LitrosPorMinutoTeorico));
        }
    }

    public float? LpmSetPointMax
    {
        get;
        private set
        {
            if (Nullable.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoEletronica));
            OnPropertyChanged(nameof(LpmSetPointMax));
        }
    }

    public float? LpmSetPointMin
    {
        get;
        private set
        {
            if (Nullable.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMinimaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoEletronica));
            OnPropertyChanged(nameof(LpmSetPointMin));
        }
    }

    public bool Manual
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaEletronicaAtingido));
            OnPropertyChanged(nameof(AvisoVazaoEletronica));
            OnPropertyChanged(nameof(AvisoVazaoMinimaEletronicaAtingido));
            OnPropertyChanged(nameof(Manual));
        }
    }

    public required float VazaoMaxima
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMaximaAtingido));
            OnPropertyChanged(nameof(AvisoVazao));
            OnVazaoMaximaChanged();
            OnPropertyChanged(nameof(VazaoMaxima));
        }
    }

    public required float VazaoMinima
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoVazaoMinimaAtingido));
            OnPropertyChanged(nameof(AvisoVazao));
            OnVazaoMinimaChanged();
            OnPropertyChanged(nameof(VazaoMinima));
        }
    }

    /// <summary>
    /// These compare the theoretical flow with the setpoints from
    /// DefinirValoresEspecificoEletronica. While a setpoint is null the lifted float comparison is
    /// false, so no electronic warning is raised. They apply only when Status is on and Manual is
    /// off.
    /// </summary>
    public bool AvisoVazaoMaximaEletronicaAtingido =>
        LitrosPorMinutoTeorico > LpmSetPointMax && Status && !Manual;

    public bool AvisoVazaoMinimaEletronicaAtingido =>
        LitrosPorMinutoTeorico < LpmSetPointMin && Status && !Manual;

    public bool AvisoVazaoEletronica => AvisoVazaoMaximaEletronicaAtingido || AvisoVazaoMinimaEletronicaAtingido;

    /// <summary>
    /// A limit of 0 disables its warning. For example, with VazaoMaxima 30 and a measured 32 L/min
    /// while Status is on, the maximum warning is true.
    /// </summary>
    public bool AvisoVazaoMaximaAtingido => VazaoMaxima > 0 && LitrosPorMinutoAtual > VazaoMaxima && Status;
    public bool AvisoVazaoMinimaAtingido => VazaoMinima > 0 && LitrosPorMinutoAtual < VazaoMinima && Status;
    public bool AvisoVazao => AvisoVazaoMaximaAtingido || AvisoVazaoMinimaAtingido;

    public Percent PotenciaTeorica
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(PotenciaTeorica));
        }
    }

    public bool Processando
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Processando));
        }
    }

    public bool ValvulaGeralEstaAberta
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ValvulaGeralEstaAberta));
        }
    }

    public bool SemComunicacao
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnSemComunicacaoChanged();
            OnPropertyChanged(nameof(SemComunicacao));
        }
    }

    public required float TanqueAtual
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoTanqueMinimo));
            OnPropertyChanged(nameof(TanqueAtualPorcentagem));
            OnPropertyChanged(nameof(TanqueAtual));
        }
    }

    /// <summary>
    /// For example, 150 of a 600 capacity gives 25. With CapacidadeTanque 0 the float division
    /// gives infinity or NaN rather than throwing.
    /// </summary>
    public float TanqueAtualPorcentagem => (TanqueAtual * 100f) / CapacidadeTanque;

    public required float CapacidadeTanque
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(TanqueAtualPorcentagem));
            OnPropertyChanged(nameof(CapacidadeTanque));
        }
    }

    public required float PorcentagemTanqueMinimo
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AvisoTanqueMinimo));
            OnPropertyChanged(nameof(PorcentagemTanqueMinimo));
        }
    }

    /// <summary>
    /// PorcentagemTanqueMinimo 0 disables the warning. With a threshold of 10, a tank of 60 out of
    /// 600 gives exactly 10, and the warning is true because the comparison is inclusive.
    /// </summary>
    public bool AvisoTanqueMinimo => PorcentagemTanqueMinimo > 0 && TanqueAtualPorcentagem <= PorcentagemTanqueMinimo;

    public required ReadOnlyObservableCollection<SimulacaoStatusSecao> Secoes
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Secoes));
        }
    }

    /// <summary>
    /// Active means switched on and still communicating. The result is a deferred query, so every
    /// enumeration reads the sections' current state.
    /// </summary>
    public IEnumerable<SimulacaoStatusSecao> ObterSecoesAtivas()
    {
        return Secoes.Where(secao => secao.Status && !secao.SemComunicacao);
    }

    /// <summary>
    /// Stores the speed for later recalculation and for the real-dose formula. It then computes the
    /// flow that the target dose needs at that speed.
    /// </summary>
    public void AtualizarLitrosPorMinutoTeorico(KilometrePerHour velocidade)
    {
        this.velocidade = velocidade;

        // km/h is converted to metres per minute. For example, 10 km/h is about 2.78 m/s, which is
        // 166.7 m/min.
        velocidadePorMinuto = Conversion.ToMetrePerSecond(velocidade).Value * 60;

        // While Status is on, only the widths of the active sections count. Otherwise the
        // product's full Largura is used, which gives a preview flow. Widths are taken as metres,
        // so at 12 m and 166.7 m/min this is 2000 m² per minute.
        float metrosQuadradosPorMinuto = (float)((Status ? ObterSecoesAtivas().Sum(s => s.Largura.Value) : Largura) * velocidadePorMinuto);
        float hectaresPorMinuto = metrosQuadradosPorMinuto / 10_000;

        // Continuing the example, 2000 m² is 0.2 ha per minute, so a dose of 100 per hectare needs
        // 20 L/min.
        LitrosPorMinutoTeorico = DoseTeorica * hectaresPorMinuto;

        // The flow command is only sent while applying. The warnings and the displayed value still
        // update when Status is off.
        if (Status)
            ComandoAtualizarFluxoPrincipal.Execute(this);
    }

    /// <summary>
    /// Processes one measured flow sample. It accumulates the volume used since the previous
    /// sample, syncs the general valve with the active sections, and derives real dose and
    /// percentage error.
    /// </summary>
    public void AtualizarDosagemAplicada(float litrosPorMinutoAtual)
    {
        // Readings under 0.1 L/min count as no flow. This stops consumption timing and yields a
        // zero dose.
        if (litrosPorMinutoAtual < 0.1)
        {
            litrosPorMinutoAtual = 0;
        }

        // Receiving a sample is treated as proof of communication.
        SemComunicacao = false;

        float doseReal = 0f;
        float erroDaDose = 0f;
        float litrosAplicados = 0f;

        // The timestamp, section snapshot and valve update are done as one unit. The public
        // properties are published after the lock is released.
        lock (sync)
        {
            // StatusValvulaGeral is read here before the valve update further down, so consumption
            // uses the valve state from before this sample.
            if (litrosPorMinutoAtual > 0 && StatusValvulaGeral)
            {
                // A timestamp of 0 means there is no previous sample with flow. The first sample
                // only starts timing and consumes nothing. For example, 20 L/min for 0.05 minutes
                // since the last sample uses 1 L.
                if (timestampConsumo != 0)
                {
                    float minutos = (float)Stopwatch.GetElapsedTime(timestampConsumo).TotalMinutes;
                    litrosAplicados = litrosPorMinutoAtual * minutos;
                }

                timestampConsumo = Stopwatch.GetTimestamp();
            }
            else
            {
                // Resetting stops idle time from being charged as consumption when flow resumes.
                timestampConsumo = 0;
            }

            // The sections are materialised once, so the count check and the width sum see the
            // same set.
            var secoesAtivas = ObterSecoesAtivas().ToArray();
            double somaLargurasAtivas = 0;

            // The general valve follows the sections: it is open when any section is active and
            // closed when none is. Either change runs the valve command through its setter, inside
            // the lock.
            if (secoesAtivas.Length > 0)
            {
                somaLargurasAtivas = secoesAtivas.Sum(s => s.Largura.Value);

                if (!StatusValvulaGeral)
                    StatusValvulaGeral = true;
            }
            else
            {
                StatusValvulaGeral = false;
            }

            if (litrosPorMinutoAtual > 0 && somaLargurasAtivas > 0 && velocidade.Value > 0)
            {
                // This is L/ha = 600 × L/min ÷ (km/h × m). For example, 20 L/min at 10 km/h over
                // 12 m gives 12000 ÷ 120 = 100.
                doseReal = (float)((60 * litrosPorMinutoAtual * 10) / (velocidade.Value * somaLargurasAtivas));
            }

            if (doseReal > 0 && DoseTeorica > 0)
            {
                // The error is a percentage of the target. A real dose of 110 against 100 gives
                // +10. When either dose is 0 the error stays 0.
                erroDaDose = (doseReal - DoseTeorica) * 100 / DoseTeorica;
            }
        }

        if (litrosAplicados > 0)
        {
            float tanque = TanqueAtual - litrosAplicados;

            // The tank is clamped at zero rather than going negative.
            TanqueAtual = tanque < 0 ? 0 : tanque;
        }

        LitrosPorMinutoAtual = litrosPorMinutoAtual;
        DoseReal = doseReal;
        ErroDaDose = erroDaDose;
    }

    /// <summary>
    /// The controller's flow setpoints. Each setter refreshes only the electronic warnings that
    /// depend on it.
    /// </summary>
    public void DefinirValoresEspecificoEletronica(float lpmSetPointMax, float lpmSetPointMin)
    {
        LpmSetPointMax = lpmSetPointMax;
        LpmSetPointMin = lpmSetPointMin;
    }

    /// <summary>
    /// Clears only the measured values. ErroDaDose, the tank level and the stored speed are kept.
    /// </summary>
    public void Limpar()
    {
        LitrosPorMinutoAtual = 0;
        DoseReal = 0;
    }

    /// <summary>
    /// The checks run in order. Within ±Desvio the result is green; otherwise, between Minimo and
    /// Maximo inclusive, it is yellow; anything else is red. With Desvio 5, Minimo −15 and Maximo
    /// 15, an error of 10 is yellow and an error of −20 is red.
    /// </summary>
    private CorStatus VerificarErroDose(float desvioErroDose)
    {
        if (MathF.Abs(desvioErroDose) <= MetaErroDose.Desvio)
        {
            return CorStatus.Verde;
        }

        if (desvioErroDose >= MetaErroDose.Minimo && desvioErroDose <= MetaErroDose.Maximo)
        {
            return CorStatus.Amarelo;
        }

        return CorStatus.Vermelho;
    }

    partial void OnMetaErroDoseChanged();

    /// <summary>
    /// An identity whose Valor is 0 is treated as absent. Setting it to null re-enters the setter,
    /// and the null branch then marks the product as having no communication. The same holds for
    /// the flow controller below.
    /// </summary>
    private void OnIdentidadeValvulaGeralChanged()
    {
        if (IdentidadeValvulaGeral?.Valor == 0)
        {
            IdentidadeValvulaGeral = null;
        }
        else if (IdentidadeValvulaGeral == null)
        {
            SemComunicacao = true;
        }
    }

    private void OnIdentidadeControladorFluxoPrincipalChanged()
    {
        if (IdentidadeControladorFluxoPrincipal?.Valor == 0)
        {
            IdentidadeControladorFluxoPrincipal = null;
        }
        else if (IdentidadeControladorFluxoPrincipal == null)
        {
            SemComunicacao = true;
        }
    }

    /// <summary>
    /// Once a speed has been seen, changing the target dose, or either flow limit in the two hooks
    /// below, re-runs the theoretical flow update with the last speed. While Status is on, that
    /// also resends the flow command.
    /// </summary>
    private void OnDoseTeoricaChanged()
    {
        if (velocidade != default)
        {
            AtualizarLitrosPorMinutoTeorico(velocidade);
        }
    }

    private void OnVazaoMaximaChanged()
    {
        if (velocidade != default)
        {
            AtualizarLitrosPorMinutoTeorico(velocidade);
        }
    }

    private void OnVazaoMinimaChanged()
    {
        if (velocidade != default)
        {
            AtualizarLitrosPorMinutoTeorico(velocidade);
        }
    }

    /// <summary>
    /// Switching off clears the measured values first.
    /// </summary>
    private void OnStatusChanged()
    {
        if (!Status)
        {
            Limpar();
        }

        // When switching off because communication was lost, no commands are sent, since the
        // device cannot receive them.
        if (!Status && SemComunicacao) return;

        ComandoAtualizarFluxoPrincipal.Execute(this);

        // The general valve mirrors Status. Changing it runs OnStatusValvulaGeralChanged and so
        // the valve command.
        StatusValvulaGeral = Status;
    }

    /// <summary>
    /// Closing is skipped without communication, but opening still executes the command.
    /// </summary>
    private void OnStatusValvulaGeralChanged()
    {
        if (!StatusValvulaGeral && SemComunicacao)
            return;

        ComandoAlterarStatusValvulaGeral.Execute(this);
    }

    /// <summary>
    /// Losing communication forces Status off. Because SemComunicacao is already true at that
    /// point, OnStatusChanged sends no commands.
    /// </summary>
    private void OnSemComunicacaoChanged()
    {
        if (SemComunicacao)
        {
            Status = false;
        }

        // This null check covers the case where this runs before Secoes has been assigned, for
        // example from an identity setter that comes earlier in an object initializer.
        if (Secoes != null)
        {
            foreach (var secao in Secoes)
            {
                secao.SemComunicacao = SemComunicacao;
            }
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Guards the consumption timestamp and the section and valve step of AtualizarDosagemAplicada.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// The last speed from AtualizarLitrosPorMinutoTeorico. It stays at its default until that
    /// method first runs, which blocks the recalculation hooks and the real-dose formula.
    /// </summary>
    private KilometrePerHour velocidade;
    /// <summary>
    /// The ground speed in metres per minute, from the last theoretical flow update.
    /// </summary>
    private float velocidadePorMinuto;
    /// <summary>
    /// A Stopwatch timestamp from the previous sample that had flow with the valve open. A value of
    /// 0 means timing is not running.
    /// </summary>
    private long timestampConsumo;
}
