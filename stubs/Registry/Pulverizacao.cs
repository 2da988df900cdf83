// Stand-in for the registry's spraying data (Solribex.Maquina.Cadastro): sensors, their running means and targets,
// indicators, alarm and indicator targets, and the product parameters.
using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Sensores
{
    /// <summary>One reading of every spraying sensor, for the machine or for a section.</summary>
    public sealed class SensoresPulverizacao
    {
        public float? Velocidade { get; set; }
        public float? VazaoLpmP1 { get; set; }
        public float? VazaoLpmP2 { get; set; }
        public float? VazaoLpmP3 { get; set; }
        public float? PressaoBarP1 { get; set; }
        public float? PressaoBarP2 { get; set; }
        public float? PressaoBarP3 { get; set; }
        public float? DoseTeoricaP1 { get; set; }
        public float? DoseTeoricaP2 { get; set; }
        public float? DoseTeoricaP3 { get; set; }
        public float? DoseRealP1 { get; set; }
        public float? DoseRealP2 { get; set; }
        public float? DoseRealP3 { get; set; }
        public float? ErroDaDoseP1 { get; set; }
        public float? ErroDaDoseP2 { get; set; }
        public float? ErroDaDoseP3 { get; set; }

        public SensoresPulverizacao Copiar() => (SensoresPulverizacao)MemberwiseClone();
    }

    /// <summary>A sensor's mean over the samples counted since it was last restarted; it keeps its value until the next sample.</summary>
    public sealed class MediaSensor
    {
        private float soma;
        private int amostras;

        public float Valor { get; private set; }

        public void Atualizar(float valor, bool contar)
        {
            if (!contar) return;
            soma += valor;
            amostras++;
            Valor = soma / amostras;
        }

        public void Reiniciar()
        {
            soma = 0;
            amostras = 0;
        }
    }

    public sealed class MediaSensorPulverizacao
    {
        public MediaSensor Velocidade { get; } = new();
        public MediaSensor VazaoLpmP1 { get; } = new();
        public MediaSensor VazaoLpmP2 { get; } = new();
        public MediaSensor VazaoLpmP3 { get; } = new();
        public MediaSensor PressaoBarP1 { get; } = new();
        public MediaSensor PressaoBarP2 { get; } = new();
        public MediaSensor PressaoBarP3 { get; } = new();
        public MediaSensor DoseTeoricaP1 { get; } = new();
        public MediaSensor DoseTeoricaP2 { get; } = new();
        public MediaSensor DoseTeoricaP3 { get; } = new();
        public MediaSensor DoseRealP1 { get; } = new();
        public MediaSensor DoseRealP2 { get; } = new();
        public MediaSensor DoseRealP3 { get; } = new();
        public MediaSensor ErroDaDoseP1 { get; } = new();
        public MediaSensor ErroDaDoseP2 { get; } = new();
        public MediaSensor ErroDaDoseP3 { get; } = new();

        private IEnumerable<MediaSensor> Todos => [Velocidade, VazaoLpmP1, VazaoLpmP2, VazaoLpmP3, PressaoBarP1, PressaoBarP2, PressaoBarP3,
            DoseTeoricaP1, DoseTeoricaP2, DoseTeoricaP3, DoseRealP1, DoseRealP2, DoseRealP3, ErroDaDoseP1, ErroDaDoseP2, ErroDaDoseP3];

        public void Reiniciar()
        {
            foreach (var sensor in Todos) sensor.Reiniciar();
        }

        /// <summary>The current means as one reading.</summary>
        public SensoresPulverizacao Leitura() => new()
        {
            Velocidade = Velocidade.Valor, VazaoLpmP1 = VazaoLpmP1.Valor, VazaoLpmP2 = VazaoLpmP2.Valor, VazaoLpmP3 = VazaoLpmP3.Valor,
            PressaoBarP1 = PressaoBarP1.Valor, PressaoBarP2 = PressaoBarP2.Valor, PressaoBarP3 = PressaoBarP3.Valor,
            DoseTeoricaP1 = DoseTeoricaP1.Valor, DoseTeoricaP2 = DoseTeoricaP2.Valor, DoseTeoricaP3 = DoseTeoricaP3.Valor,
            DoseRealP1 = DoseRealP1.Valor, DoseRealP2 = DoseRealP2.Valor, DoseRealP3 = DoseRealP3.Valor,
            ErroDaDoseP1 = ErroDaDoseP1.Valor, ErroDaDoseP2 = ErroDaDoseP2.Valor, ErroDaDoseP3 = ErroDaDoseP3.Valor
        };
    }

    /// <summary>The readings of the machine, in the order they were taken while spraying.</summary>
    public sealed class LinhaSensores
    {
        public List<SensoresPulverizacao> Valores { get; } = [];

        public void AdicionarValor(MediaSensorPulverizacao sensores) => Valores.Add(sensores.Leitura());
    }

    public sealed class MetasSensorPulverizacao
    {
        public MetaSensor? DoseTeoricaP1 { get; set; }
        public MetaSensor? DoseTeoricaP2 { get; set; }
        public MetaSensor? DoseTeoricaP3 { get; set; }
        public MetaSensor ErroDaDoseP1 { get; set; } = new(0, 5, -10, 10);
        public MetaSensor ErroDaDoseP2 { get; set; } = new(0, 5, -10, 10);
        public MetaSensor ErroDaDoseP3 { get; set; } = new(0, 5, -10, 10);

        public MetasSensorPulverizacao Copiar() => (MetasSensorPulverizacao)MemberwiseClone();
    }

    public static class FabricaIdentidadeSensorPulverizacao
    {
        public const string ErroDaDoseP1 = nameof(SensoresPulverizacao.ErroDaDoseP1);
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Alarmes
{
    public sealed class MetasAlarmePulverizacao;

    public sealed class MediaAlarmePulverizacao;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Indicadores
{
    public sealed class MetasIndicadorPulverizacao;

    public sealed class MediaIndicadorPulverizacao;

    public sealed class IndicadoresPulverizacao
    {
        public float? NivelTanqueP1 { get; set; } = 0;
        public float? NivelTanqueP2 { get; set; } = 0;
        public float? NivelTanqueP3 { get; set; } = 0;
        public float? TotalAplicadoP1 { get; set; } = 0;
        public float? TotalAplicadoP2 { get; set; } = 0;
        public float? TotalAplicadoP3 { get; set; } = 0;
        /// <summary>Hectares.</summary>
        public float? AreaTrabalhada { get; set; } = 0;
        public float? PorcentagemQualidade { get; set; } = 0;
        /// <summary>Seconds.</summary>
        public float? TempoTrabalhado { get; set; } = 0;
        public float? TempoTranslado { get; set; } = 0;
        public float? TempoParado { get; set; } = 0;
        /// <summary>Hectares per hour.</summary>
        public float? RendimentoQualidade { get; set; } = 0;
        public float? RendimentoTrabalhado { get; set; } = 0;
        public float? RendimentoTotal { get; set; } = 0;
    }

    public static class ServicoIndicadorPulverizacao
    {
        /// <summary>The indicators as the named values a work session keeps.</summary>
        public static ColecaoValorIndicador ObterColecao(IndicadoresPulverizacao indicadores) =>
            new(typeof(IndicadoresPulverizacao).GetProperties()
                .Select(p => new ValorIndicador(p.Name, (float?)p.GetValue(indicadores) ?? 0)).ToList());
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao
{
    /// <summary>The stored parameters of a spraying controller, per product.</summary>
    public sealed class ParametroTipoAplicacaoPulverizacao
    {
        public string? NomeProdutoP1 { get; set; }
        public string? NomeProdutoP2 { get; set; }
        public string? NomeProdutoP3 { get; set; }
        /// <summary>Tank capacity in litres.</summary>
        public float? TanqueP1 { get; set; }
        public float? TanqueP2 { get; set; }
        public float? TanqueP3 { get; set; }
        /// <summary>Tank alarm level, in percent of the capacity.</summary>
        public float? PorcentagemNivelTanqueP1 { get; set; }
        public float? PorcentagemNivelTanqueP2 { get; set; }
        public float? PorcentagemNivelTanqueP3 { get; set; }
        public float? VazaoMinimoP1 { get; set; }
        public float? VazaoMinimoP2 { get; set; }
        public float? VazaoMinimoP3 { get; set; }
        public float? VazaoMaximoP1 { get; set; }
        public float? VazaoMaximoP2 { get; set; }
        public float? VazaoMaximoP3 { get; set; }
        public bool? RetornoCalibradoP1 { get; set; }
        public bool? RetornoCalibradoP2 { get; set; }
        public bool? RetornoCalibradoP3 { get; set; }
        public bool? InverterValvulaP1 { get; set; }
        public bool? InverterValvulaP2 { get; set; }
        public bool? InverterValvulaP3 { get; set; }
        public int? QuantidadeDeBicosP1 { get; set; }
        public int? QuantidadeDeBicosP2 { get; set; }
        public int? QuantidadeDeBicosP3 { get; set; }
        public float? TempoAberturaValvulaP1 { get; set; }
        public float? TempoAberturaValvulaP2 { get; set; }
        public float? TempoAberturaValvulaP3 { get; set; }
        public float? VelocidadeSimulada { get; set; }
        public bool? PreferenciaTransistor { get; set; }

        public ParametroTipoAplicacaoPulverizacao Copiar() => (ParametroTipoAplicacaoPulverizacao)MemberwiseClone();
    }
}
