/*
 * Abstract presentation model base that fixes the controller type to
 * ControladorLiquidoProduto1Incremental.
 */
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public abstract class ModeloApresentacaoControladorProduto1Incremental : ModeloApresentacaoControlador<
            ControladorLiquidoProduto1Incremental>
    {
        /// <summary>
        /// The controller model arrives ready-made from the caller and is passed unchanged to the
        /// base constructor with the other services; this class adds no state or behaviour of its
        /// own.
        /// </summary>
        protected ModeloApresentacaoControladorProduto1Incremental(Bus bus, MessageDialog messageDialog,
            System.Threading.SynchronizationContext synchronizatonContext, NavigationController navigationController,
            ControladorLiquidoProduto1Incremental modeloControlador)
            : base(bus, messageDialog, synchronizatonContext, navigationController, modeloControlador)
        {
        }
    }
}
