// Stand-in for the registry's alarm identities and translated names (Solribex.Maquina.Mensagens / Cadastro).
namespace Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados
{
    public sealed record IdentidadeAlarme(int Valor, string Nome)
    {
        public IdentidadeAlarme() : this(0, string.Empty)
        {
        }

        public override string ToString() => Nome;
    }
}

namespace Solribex.Dominio.Mensagens.ModuloValores
{
    public sealed record TraducoesNome(string NomePortugues, string NomeEspanhol, string NomeIngles);
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Alarmes
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;

    public static class FabricaIdentidadeAlarmePulverizacao
    {
        public static readonly IdentidadeAlarme PerdaSinalGps = new(1, nameof(PerdaSinalGps));
        public static readonly IdentidadeAlarme MudaSolucaoGps = new(2, nameof(MudaSolucaoGps));
        public static readonly IdentidadeAlarme CapacidadeDoTanque = new(3, nameof(CapacidadeDoTanque));
        public static readonly IdentidadeAlarme VazaoMaxima = new(4, nameof(VazaoMaxima));
        public static readonly IdentidadeAlarme VazaoMinima = new(5, nameof(VazaoMinima));
        public static readonly IdentidadeAlarme FluxoParado = new(6, nameof(FluxoParado));
        public static readonly IdentidadeAlarme ValvulaNaoFecha = new(7, nameof(ValvulaNaoFecha));
        public static readonly IdentidadeAlarme DoseForaDaMeta = new(8, nameof(DoseForaDaMeta));
        public static readonly IdentidadeAlarme SistemaAbastecido = new(9, nameof(SistemaAbastecido));
        public static readonly IdentidadeAlarme SistemaCalibrado = new(10, nameof(SistemaCalibrado));
        public static readonly IdentidadeAlarme ValvulaSemComunicacao = new(11, nameof(ValvulaSemComunicacao));
    }
}
