/*
 * Builds the spraying controller that matches a controller type identity. It stores the bus and
 * synchronization context once and hands them to every controller it creates. Each supported
 * identity maps to one controller class. Any other value throws an ArgumentException whose message
 * includes the identity.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
    public sealed class FabricaControladorLiquido
    {
        /// <summary>
        /// Shared by every controller this factory creates; the factory does not use the bus
        /// itself.
        /// </summary>
        readonly Bus bus;
        readonly SynchronizationContext? synchronizationContext;

        public FabricaControladorLiquido(Bus bus, SynchronizationContext? synchronizationContext)
        {
            this.bus = bus;
            this.synchronizationContext = synchronizationContext;
        }

        public ModeloControladorPulverizacao Criar(IdentidadeTipoControladorPulverizacao identidade)
        {
            // Each call returns a new instance, for example Produto3Posicional yields a new
            // ControladorLiquidoProduto3Posicional. Produto1IncrementalIsobus maps to
            // ControladorLiquidoIsobus, not to an incremental class.
            return identidade switch
            {
                IdentidadeTipoControladorPulverizacao.Produto1Posicional => new ControladorLiquidoProduto1Posicional( bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto2Posicional => new ControladorLiquidoProduto2Posicional( bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto3Posicional => new ControladorLiquidoProduto3Posicional( bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto1Incremental => new ControladorLiquidoProduto1Incremental(bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto2Incremental => new ControladorLiquidoProduto2Incremental(bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto3Incremental => new ControladorLiquidoProduto3Incremental(bus, synchronizationContext),
                IdentidadeTipoControladorPulverizacao.Produto1IncrementalIsobus => new ControladorLiquidoIsobus(bus, synchronizationContext),
                _ => throw new ArgumentException("Identidade de tipo de controlador Pulverizacao desconhecida: " + identidade),
            };
        }
    }
}
