// Stand-in for the registry's spraying controller types (Solribex.Maquina.Cadastro): seven types, each under
// the several names its callers use.
namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;

public enum IdentidadeTipoControladorPulverizacao
{
    Produto1Incremental = 1,
    ControladorVazao = Produto1Incremental,
    TeoricoIncrementalUmProduto = Produto1Incremental,
    UmControladorFluxoIncremental = Produto1Incremental,
    AplicacaoIncrementalLiquido = Produto1Incremental,
    ControladorFluxoIncrementalPorNebulizador = Produto1Incremental,
    Distancia = Produto1Incremental,
    Pressurizado = Produto1Incremental,
    TerraPresenca = Produto1Incremental,

    Produto1Posicional = 2,
    ControladorLiquidoProduto1Posicional = Produto1Posicional,
    TeoricoPosicionalUmProduto = Produto1Posicional,
    UmPosicional = Produto1Posicional,
    AplicacaoPosicionalLiquido = Produto1Posicional,
    ControladorFrequenciaRotativo = Produto1Posicional,
    OnOff = Produto1Posicional,
    Magnetico = Produto1Posicional,
    TerraPresenca_Legado = Produto1Posicional,

    Produto2Incremental = 3,
    LiquidoProduto2Incremental = Produto2Incremental,
    TeoricoIncrementalDoisProdutos = Produto2Incremental,
    DoisControladorFluxoIncremental = Produto2Incremental,
    AplicacaoVariavelIncrementalLiquido = Produto2Incremental,
    ControladorFluxoIncrementalPorNebulizadorRedundancia = Produto2Incremental,
    Tempo = Produto2Incremental,
    DosadorPressurizado = Produto2Incremental,
    TerraPresencaDupla = Produto2Incremental,
    DoIs = Produto2Incremental,
    DOIS_PRODUTOS_PRINCIPAL_MEIO_PASSO_REVERSO = Produto2Incremental,

    Produto2Posicional = 4,
    ControlandoAplicacaoDeLiquidoOPAIRFLOWConjuntoDeAplicacao1Produto2Posicional = Produto2Posicional,
    TeoricoPosicionalDoisProdutos = Produto2Posicional,
    DoisPosicional = Produto2Posicional,
    AplicacaoVariavelPosicionalLiquido = Produto2Posicional,
    ControladorFrequenciaRotativoSensor = Produto2Posicional,
    Rampa = Produto2Posicional,
    DosadorFluxoDireto = Produto2Posicional,
    TerraPresencaDupla_Legado = Produto2Posicional,
    COP_EMB = Produto2Posicional,
    DOIS_PRODUTOS_PRINCIPAIS = Produto2Posicional,

    Produto3Incremental = 5,
    ControladorLiquidoProduto3Incremental = Produto3Incremental,
    TeoricoIncrementalTresProdutos = Produto3Incremental,
    TresControladorFluxoIncremental = Produto3Incremental,
    AplicacaoElevadaVariavelIncrementalLiquido = Produto3Incremental,
    ControladorFluxoIncrementalPorTorreRedundancia = Produto3Incremental,
    Hectare = Produto3Incremental,
    DosadorPressurizadoTriplo = Produto3Incremental,
    TerraPresencaTripla = Produto3Incremental,
    TreS = Produto3Incremental,
    TRES_PRODUTOS_PRINCIPAL_MEIO_PASSO_REVERSO = Produto3Incremental,

    Produto3Posicional = 6,
    TeoricoPosicionalTresProdutos = Produto3Posicional,
    TresPosicional = Produto3Posicional,
    AplicacaoElevadaVariavelPosicionalLiquido = Produto3Posicional,
    Encoder = Produto3Posicional,
    DosadorFluxoDiretoTriplo = Produto3Posicional,
    TerraPresencaTripla_Legado = Produto3Posicional,
    COP_MEL = Produto3Posicional,
    TRES_PRODUTOS_PRINCIPAIS = Produto3Posicional,

    Produto1IncrementalIsobus = 7,
    ControlePressaoIsobus = Produto1IncrementalIsobus,
    AplicacaoFixaLiquido = Produto1IncrementalIsobus,
    EletronicaTransistor = Produto1IncrementalIsobus,
}

public sealed record IdentidadeTipoControlador(IdentidadeTipoControladorPulverizacao Valor);

public static class ServicoTipoControladorPulverizacao
{
    public static IdentidadeTipoControlador TipoControlador(IdentidadeTipoControladorPulverizacao tipo) => new(tipo);
}
