/*
 * Two enums: the stages of a calibration run and a three-level status colour, both with implicit
 * values.
 */
namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base
{
    public enum EstadoCalibracao
    {
        NaoInicializado,
        Estabilizando,
        Coletando,
        Finalizado
    }

    public enum CorStatus
    {
        Verde,
        Amarelo,
        Vermelho
    }
}
