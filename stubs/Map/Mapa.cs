// Stand-in for the host's map (Solribex.Mapa), a renderer: it records the layers and legends it is sent.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mathematics.Model.Drawing;

namespace Solribex.Mapa.Mensagens.Mapas.Dados
{
    public sealed record IdentidadeMapa(int Valor);

    public sealed record IdentidadeLayer(IdentidadeMapa Mapa, string Nome, bool Resumida);
}

namespace Solribex.Mapa.Mensagens.LayersImutaveis
{
    /// <summary>Shows the sensor's values as a continuous layer of the map.</summary>
    public sealed record TrocarLayerContinua(IdentidadeLayer Layer, string Sensor) : IRequest<bool>;

    public sealed record AlterarLegendaImutavel(IdentidadeLayer Layer, Legend Legenda) : IRequest<bool>;

    /// <summary>Bands around a mean: green within one deviation, yellow within two, red beyond.</summary>
    public sealed class LegendaDesvioPadrao(float media, float desvio) : Legend
    {
        private static readonly Color Verde = new(0, 170, 0), Amarelo = new(230, 200, 0), Vermelho = new(210, 0, 0);

        public Color GetColor(float value) => GetRanges().FirstOrDefault(r => value >= r.StartRange && value <= r.EndRange)?.Color ?? Vermelho;

        public IEnumerable<ColorRange> GetRanges()
        {
            (float inicio, float fim, Color cor)[] faixas =
            [
                (float.MinValue, media - 2 * desvio, Vermelho), (media - 2 * desvio, media - desvio, Amarelo),
                (media - desvio, media + desvio, Verde), (media + desvio, media + 2 * desvio, Amarelo),
                (media + 2 * desvio, float.MaxValue, Vermelho)
            ];
            return faixas.Select(f => new ColorRange(f.cor, new Paint(1f, f.cor), f.inicio, f.fim));
        }

        public override string ToString() => $"desvio padrão (média {media}, desvio {desvio})";
    }

    /// <summary>The map: keeps, per layer, the sensor it shows and its legend.</summary>
    public sealed class Mapa
    {
        public Mapa(Bus bus)
        {
            bus.RegisterHandler<TrocarLayerContinua, bool>(r => Alterar(r.Layer, () => Sensores[r.Layer] = r.Sensor));
            bus.RegisterHandler<AlterarLegendaImutavel, bool>(r => Alterar(r.Layer, () => Legendas[r.Layer] = r.Legenda));
        }

        public Dictionary<IdentidadeLayer, string> Sensores { get; } = [];

        public Dictionary<IdentidadeLayer, Legend> Legendas { get; } = [];

        /// <summary>Raised with the layer that changed.</summary>
        public event Action<IdentidadeLayer>? Alterado;

        private bool Alterar(IdentidadeLayer layer, Action alteracao)
        {
            lock (this)
                alteracao();
            Alterado?.Invoke(layer);
            return true;
        }
    }
}

namespace Solribex.Mapa.Mensagens.Mapas
{
    /// <summary>The light 3D view of the map, as a screen holds it.</summary>
    public interface IMapa3DLight;
}

namespace Solribex.Mapa.Mensagens.LayersMutaveis.Dados
{
    public sealed record IdentidadeMapaLayerMutavel(int Valor);

    public sealed record IdentidadeMapaLayerMutavelGeometria(IdentidadeMapaLayerMutavel Layer, int Valor);
}

namespace Solribex.Mapa.Mensagens.LayersImutaveis.Dados
{
    public sealed record IdentidadeMapaLayerImutavel(int Valor);
}

namespace Solribex.Mathematics.Model.Geographic
{
    /// <summary>A UTM zone that map coordinates are relative to.</summary>
    public readonly record struct UtmZoneRelative(int Zona, bool Norte);
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados
{
    public sealed record IdentidadeTrabalho(int Valor);
}
