/*
 * Registers this module's liquid-controller types and presentation models with the dependency
 * container. The constructor hands the base builder the sequence produced by GetRegistrations,
 * which yields one registration per type: eight controller-side types (six product controllers,
 * the Isobus controller and the factory) and fourteen presentation models.
 */
using Solribex.Infraestrutura.Dependency;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.DependencyInversion;

public sealed class LiquidoControladorModeloApresentacaoContainerRegistration : ImmutableContainerBuilder
{
    public LiquidoControladorModeloApresentacaoContainerRegistration( )
        : base( GetRegistrations( ) )
    {
    }

    /// <summary>
    /// Iterator method: nothing runs until the base builder enumerates the sequence, and each time
    /// it is enumerated the registrations are created again from the top. Adding a type to the
    /// container means adding one more yield line here.
    /// </summary>
    private static IEnumerable<ContainerRegistration> GetRegistrations( )
    {
        yield return CreateTransient<ControladorLiquidoProduto1Incremental>( );
        yield return CreateTransient<ControladorLiquidoProduto1Posicional>( );
        yield return CreateTransient<ControladorLiquidoProduto2Incremental>( );
        yield return CreateTransient<ControladorLiquidoProduto2Posicional>( );
        yield return CreateTransient<ControladorLiquidoProduto3Incremental>( );
        yield return CreateTransient<ControladorLiquidoProduto3Posicional>( );
        yield return CreateTransient<ControladorLiquidoIsobus>( );
        yield return CreateTransient<FabricaControladorLiquido>( );

        // The presentation models are listed after the controllers and factory.
        yield return CreateTransient<ModeloApresentacaoConfiguracaoControladorFluxo>( );
        yield return CreateTransient<ModeloApresentacaoConfiguracaoControladorFluxoIncremental>( );
        yield return CreateTransient<ModeloApresentacaoConfiguracaoDeFluxoDoOperador>( );
        yield return CreateTransient<ModeloApresentacaoConfiguracaoDeFluxoDoOperadorAvancado>( );
        yield return CreateTransient<ModeloApresentacaoConfiguracaoDoTanque>( );
        yield return CreateTransient<ModeloApresentacaoTesteCalibracaoIncremental>( );
        yield return CreateTransient<ModeloApresentacaoTesteCalibracaoPosicional>( );
        yield return CreateTransient<ModeloApresentacaoSimulacaoIncremental>( );
        yield return CreateTransient<ModeloApresentacaoSimulacaoPosicional>( );
        yield return CreateTransient<ModeloApresentacaoAbastecerTanque>( );
        yield return CreateTransient<ModeloApresentacaoDoseTaxaFixa>( );
        yield return CreateTransient<ModeloApresentacaoMapaTrabalho>( );
        yield return CreateTransient<ModeloApresentacaoTesteCalibracao>( );
        yield return CreateTransient<ModeloApresentacaoVelocidadeSimulada>( );
    }
}
