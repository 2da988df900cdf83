// Stand-in for the electronics' component identity (Solribex.Maquina.Mensagens.ModuloEmbarcado).
namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

public sealed record IdentidadeComponente(int Valor);
