// Stand-in for the registry's sensor targets and controller section status (Solribex.Maquina.Mensagens / Cadastro).
namespace Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados
{
    public sealed record MetaSensor(float Media, float Desvio, float Minimo, float Maximo);
}

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores
{
    using System.ComponentModel;

    public class StatusSecaoControlador : INotifyPropertyChanged
    {
        public StatusSecaoControlador(int numero, bool status, bool parada, float? doseP1, float? doseP2, float? doseP3,
            float? vazaoP1, float? vazaoP2, float? vazaoP3, float? erroDaDose, float? velocidade)
        {
            Numero = numero;
            this.status = status;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Numero { get; }

        private bool status;
        public bool Status
        {
            get => status;
            set
            {
                if (status == value) return;
                status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
    }
}
