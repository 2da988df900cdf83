// Stand-in for the messages of the machine's controller boards (Solribex.Maquina.Embarcado): components, their
// commands, configurations and statuses, the requests the module sends and the events the boards publish.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Mathematics.Model.Dimensions;

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados
{
    public sealed record IdentidadeMicrocontrolador(int Valor);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    /// <summary>A component of a controller board, on one microcontroller.</summary>
    public abstract class ComponenteEmbarcado
    {
        public required IdentidadeComponente Identidade { get; init; }

        public required IdentidadeMicrocontrolador IdentidadeMicrocontrolador { get; init; }

        /// <summary>A copy, so a caller's changes reach the board only through a request.</summary>
        public virtual ComponenteEmbarcado Copiar() => (ComponenteEmbarcado)MemberwiseClone();
    }

    /// <summary>A configuration that notifies its changes, copies itself and compares by value.</summary>
    public abstract class ConfiguracaoComponente : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected abstract object Valores { get; }

        protected void Definir<T>(ref T campo, T valor, [CallerMemberName] string? nome = null)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
            campo = valor;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }

        protected T Clonar<T>() where T : ConfiguracaoComponente
        {
            var copia = (T)MemberwiseClone();
            copia.PropertyChanged = null;
            return copia;
        }

        public override bool Equals(object? obj) => obj is ConfiguracaoComponente outra && outra.GetType() == GetType() && Valores.Equals(outra.Valores);

        public override int GetHashCode() => Valores.GetHashCode();

        public override string ToString() => Valores.ToString()!;

        public static bool operator ==(ConfiguracaoComponente? a, ConfiguracaoComponente? b) => Equals(a, b);

        public static bool operator !=(ConfiguracaoComponente? a, ConfiguracaoComponente? b) => !Equals(a, b);
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados
{
    public sealed class SensorPosicao : ComponenteEmbarcado;

    public enum AvisosSensorPosicao { Nenhum, NaoEncontrado }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;

    public sealed record ObterSensorPosicao(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<SensorPosicao, AvisosSensorPosicao>>;

    public sealed record ObterTodosSensoresPosicao(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IRequest<Result<SensorPosicao[], AvisosSensorPosicao>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados
{
    public sealed class SensorPosicaoPreciso : ComponenteEmbarcado;

    public enum AvisosSensorPosicaoPreciso { Nenhum, NaoEncontrado }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;

    public sealed record ObterSensorPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>;

    public sealed record ObterTodosSensoresPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador = null)
        : IRequest<Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados
{
    public sealed class EntradaDigital : ComponenteEmbarcado;

    public enum AvisosEntradaDigital { Nenhum, NaoEncontrado }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;

    public sealed record ObterEntradaDigital(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<EntradaDigital, AvisosEntradaDigital>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados
{
    /// <summary>Power in percent and the turning direction: clockwise opens, anticlockwise closes.</summary>
    public sealed record ComandoSaidaPonteH(float Potencia, bool Horario, bool AntiHorario)
    {
        public ComandoSaidaPonteH() : this(0, false, false)
        {
        }
    }

    public sealed record ConfiguracaoSaidaPonteH(float PotenciaMinima, float PotenciaMaxima, float RampaMinima, float RampaMaxima, int TempoAcionamento);

    public sealed class SaidaPonteH : ComponenteEmbarcado
    {
        public ComandoSaidaPonteH Comando { get; set; } = new();

        public ConfiguracaoSaidaPonteH? Configuracao { get; set; }
    }

    public enum AvisosSaidaPonteH { Nenhum, NaoEncontrado, AlteradoSucesso = Nenhum }

    public sealed record AlterarComandoSaidaPonteH(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ComandoSaidaPonteH Comando)
        : IRequest<AvisosSaidaPonteH>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;

    public sealed record ObterSaidaPonteH(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<SaidaPonteH, AvisosSaidaPonteH>>;

    public sealed record ObterTodasSaidasPonteH(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IRequest<Result<SaidaPonteH[], AvisosSaidaPonteH>>;

    public sealed record ConfigurarSaidaPonteH(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ConfiguracaoSaidaPonteH Configuracao)
        : IRequest<AvisosSaidaPonteH>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;

    public sealed record StatusSaidaPonteHAlterado(IdentidadeComponente IdentidadeComponente, ComandoSaidaPonteH Comando);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados
{
    public sealed record ComandoSaidaTransistor(float Potencia)
    {
        public ComandoSaidaTransistor() : this(0)
        {
        }
    }

    public sealed record ConfiguracaoSaidaTransistor(float PotenciaMinima, float PotenciaMaxima, int TempoAcionamento);

    public sealed class SaidaTransistor : ComponenteEmbarcado
    {
        public ComandoSaidaTransistor Comando { get; set; } = new();

        public ConfiguracaoSaidaTransistor? Configuracao { get; set; }
    }

    public enum AvisosSaidaTransistor { Nenhum, NaoEncontrado, AlteradoSucesso = Nenhum }

    public sealed record AlterarComandoSaidaTransistor(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ComandoSaidaTransistor Comando)
        : IRequest<AvisosSaidaTransistor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;

    public sealed record ObterSaidaTransistor(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<SaidaTransistor, AvisosSaidaTransistor>>;

    public sealed record ConfigurarSaidaTransistor(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ConfiguracaoSaidaTransistor Configuracao)
        : IRequest<AvisosSaidaTransistor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados
{
    /// <summary>A flow in L/min, or a power in percent (manual), or nothing: stop.</summary>
    public sealed record ComandoControladorFluxoIncremental
    {
        public ComandoControladorFluxoIncremental()
        {
        }

        public ComandoControladorFluxoIncremental(float litrosPorMinuto) => LitrosPorMinuto = litrosPorMinuto;

        public ComandoControladorFluxoIncremental(Percent potencia) => Potencia = potencia;

        /// <summary>Manual mode at zero power.</summary>
        public ComandoControladorFluxoIncremental(bool manual) => Potencia = manual ? new Percent(0) : null;

        public float? LitrosPorMinuto { get; }

        public Percent? Potencia { get; }
    }

    public sealed class ConfiguracaoControladorFluxoIncremental : ConfiguracaoComponente
    {
        private float lpmSetPointMin, lpmSetPointMax, dutyMin, dutyMax = 100, flowmeterK = 1;

        public float LpmSetPointMin { get => lpmSetPointMin; set => Definir(ref lpmSetPointMin, value); }

        public float LpmSetPointMax { get => lpmSetPointMax; set => Definir(ref lpmSetPointMax, value); }

        public float DutyMin { get => dutyMin; set => Definir(ref dutyMin, value); }

        public float DutyMax { get => dutyMax; set => Definir(ref dutyMax, value); }

        /// <summary>Flowmeter pulses per litre.</summary>
        public float FlowmeterK { get => flowmeterK; set => Definir(ref flowmeterK, value); }

        protected override object Valores => (LpmSetPointMin, LpmSetPointMax, DutyMin, DutyMax, FlowmeterK);

        public ConfiguracaoControladorFluxoIncremental Clone() => Clonar<ConfiguracaoControladorFluxoIncremental>();
    }

    public sealed record StatusControladorFluxoIncremental(float LitrosPorMinuto, float LitrosPorMinutoFiltrado);

    public sealed class ControladorFluxoIncremental : ComponenteEmbarcado
    {
        public ComandoControladorFluxoIncremental Comando { get; set; } = new();

        public ConfiguracaoControladorFluxoIncremental Configuracao { get; set; } = new();

        public StatusControladorFluxoIncremental Status { get; set; } = new(0, 0);

        public override ComponenteEmbarcado Copiar()
        {
            var copia = (ControladorFluxoIncremental)base.Copiar();
            copia.Configuracao = Configuracao.Clone();
            return copia;
        }
    }

    public enum AvisosControladorFluxoIncremental { Nenhum, NaoEncontrado, Ok = Nenhum }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;

    public sealed record ObterControladorFluxoIncremental(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<ControladorFluxoIncremental, AvisosControladorFluxoIncremental>>;

    public sealed record ObterTodosControladoresFluxoIncremental(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IRequest<Result<ControladorFluxoIncremental[], AvisosControladorFluxoIncremental>>;

    public sealed record AlterarComandoControladorFluxoIncremental(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ComandoControladorFluxoIncremental Comando)
        : IRequest<AvisosControladorFluxoIncremental>;

    public sealed record ConfigurarControladorFluxoIncremental(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ConfiguracaoControladorFluxoIncremental Configuracao)
        : IRequest<AvisosControladorFluxoIncremental>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;

    public sealed record StatusControladorFluxoIncrementalAlterado(IdentidadeComponente IdentidadeComponente, StatusControladorFluxoIncremental StatusControladorFluxoIncremental);

    public sealed record ComandoControladorFluxoIncrementalAlterado(IdentidadeComponente IdentidadeComponente, ComandoControladorFluxoIncremental ComandoControladorFluxoIncremental);

    public sealed record ConfiguracaoControladorFluxoIncrementalAlterado(IdentidadeComponente IdentidadeComponente, ConfiguracaoControladorFluxoIncremental ConfiguracaoControladorFluxoIncremental);

    public sealed record ControladorFluxoIncrementalCadastrado(IdentidadeComponente IdentidadeComponente);

    public sealed record ControladorFluxoIncrementalDescadastrado(IdentidadeComponente IdentidadeComponente);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados
{
    /// <summary>A flow in L/min, or nothing: stop.</summary>
    public sealed record ComandoControladorFluxo
    {
        public ComandoControladorFluxo()
        {
        }

        public ComandoControladorFluxo(float litrosPorMinuto) => LitrosPorMinuto = litrosPorMinuto;

        public float? LitrosPorMinuto { get; }
    }

    public sealed class ConfiguracaoControladorFluxo : ConfiguracaoComponente
    {
        private Percent potenciaMinima, potenciaMaxima = new(100), zonaMorta, potenciaInicial, incrementoMaximo;
        private float pulsosPorLitro = 1, flowmeterK = 1;

        public Percent PotenciaMinima { get => potenciaMinima; set => Definir(ref potenciaMinima, value); }

        public Percent PotenciaMaxima { get => potenciaMaxima; set => Definir(ref potenciaMaxima, value); }

        public Percent ZonaMorta { get => zonaMorta; set => Definir(ref zonaMorta, value); }

        public Percent PotenciaInicial { get => potenciaInicial; set => Definir(ref potenciaInicial, value); }

        public Percent IncrementoMaximo { get => incrementoMaximo; set => Definir(ref incrementoMaximo, value); }

        public float PulsosPorLitro { get => pulsosPorLitro; set => Definir(ref pulsosPorLitro, value); }

        public float FlowmeterK { get => flowmeterK; set => Definir(ref flowmeterK, value); }

        protected override object Valores => (PotenciaMinima, PotenciaMaxima, ZonaMorta, PotenciaInicial, IncrementoMaximo, PulsosPorLitro, FlowmeterK);

        public ConfiguracaoControladorFluxo Clone() => Clonar<ConfiguracaoControladorFluxo>();
    }

    public sealed record StatusControladorFluxo(float LitrosPorMinuto);

    public sealed class ControladorFluxo : ComponenteEmbarcado
    {
        public ComandoControladorFluxo Comando { get; set; } = new();

        public ConfiguracaoControladorFluxo Configuracao { get; set; } = new();

        public StatusControladorFluxo Status { get; set; } = new(0);

        public override ComponenteEmbarcado Copiar()
        {
            var copia = (ControladorFluxo)base.Copiar();
            copia.Configuracao = Configuracao.Clone();
            return copia;
        }
    }

    public enum AvisosControladorFluxo { Nenhum, NaoEncontrado, NENHUM = Nenhum, Ok = Nenhum }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;

    public sealed record ObterControladorFluxo(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, bool HistoricoControlado, bool DadosEmTempoReal)
        : IRequest<Result<ControladorFluxo, AvisosControladorFluxo>>;

    public sealed record AlterarComandoControladorFluxo(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ComandoControladorFluxo Comando)
        : IRequest<AvisosControladorFluxo>;

    public sealed record ConfigurarControladorFluxo(IdentidadeDispositivo Solicitante, IdentidadeComponente Identidade, ConfiguracaoControladorFluxo Configuracao)
        : IRequest<AvisosControladorFluxo>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;

    public sealed record StatusControladorFluxoAlterado(IdentidadeComponente IdentidadeComponente, StatusControladorFluxo StatusControladorFluxo);
}
