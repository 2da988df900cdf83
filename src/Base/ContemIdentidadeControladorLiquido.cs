/*
 * Declares an interface requiring a single read-only property that gives the spraying controller
 * type identity of the implementer.
 */
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;

// ReSharper disable once CheckNamespace
namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base
{
    public interface ContemIdentidadeControladorLiquido
    {
        IdentidadeTipoControladorPulverizacao IdentidadeTipoControladorPulverizacao { get; }
    }
}
