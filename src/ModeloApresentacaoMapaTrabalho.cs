/*
 * Holds the bindable state of a work-map screen. Only the back command is created in the
 * constructor; the frame and zoom commands start null until something assigns them. Speed, real
 * dose, dose error and RPM are plain readouts that notify on each change. The legend method,
 * sensor and product each pair a fixed option list with a current selection that defaults to that
 * list's first entry. Disposal adds nothing of its own and forwards to the base.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mapa.Mensagens.LayersImutaveis.Dados;
using Solribex.Mapa.Mensagens.LayersMutaveis.Dados;
using Solribex.Mathematics;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using System.Collections.ObjectModel;
using Solribex.Mapa.Mensagens.Mapas;
using Solribex.Mathematics.Model;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

using System.Windows.Input;
using System.Collections.Generic;
using System;

public class ModeloApresentacaoMapaTrabalho : ModeloApresentacaoControladorLiquidoIdentidade, IDisposable
{
    private ICommand comandoVoltar;
    private ICommand comandoEnquadrarView;
    private ICommand comandoZoomIn;
    private ICommand comandoZoomOut;

    private IMapa3DLight mapa3DInterface;
    private SessaoDoDispositivo sessaoDoDispositivo;
    private IdentidadeMapa identidadeMapa;

    private float velocidade;
    private float doseReal;
    private float erroDaDose;
    private float rPM;
    
    private IdentidadeMapaLayerMutavel layerPins;
    private IdentidadeMapaLayerMutavelGeometria pin;

    /// <summary>
    /// Allocated with ten slots, each null until assigned.
    /// </summary>
    private IdentidadeMapaLayerImutavel[] identidadeLayers = new IdentidadeMapaLayerImutavel[10];
    private UtmZoneRelative zone;
    private int currentLayer;
    private IdentidadeTrabalho identidadeTrabalho;

    public ModeloApresentacaoMapaTrabalho(Bus bus, MessageDialog messageDialog, System.Threading.SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        // Wraps the inherited TaskComandoVoltar, so back navigation is ready as soon as the model
        // is built.
        ComandoVoltar = new SynchronizedCommand(TaskComandoVoltar);
    }

    public ICommand ComandoVoltar
    {
        get { return comandoVoltar; }
        set
        {
            // Object equality: assigning the same command instance raises no notification.
            if (Equals(comandoVoltar, value)) return;
            comandoVoltar = value;
            OnPropertyChanged("ComandoVoltar");
        }
    }

    public ICommand ComandoEnquadrarView
    {
        get { return comandoEnquadrarView; }
        set
        {
            if (Equals(comandoEnquadrarView, value)) return;
            comandoEnquadrarView = value;
            OnPropertyChanged("ComandoEnquadrarView");
        }
    }

    public ICommand ComandoZoomIn
    {
        get { return comandoZoomIn; }
        set
        {
            if (Equals(comandoZoomIn, value)) return;
            comandoZoomIn = value;
            OnPropertyChanged("ComandoZoomIn");
        }
    }

    public ICommand ComandoZoomOut
    {
        get { return comandoZoomOut; }
        set
        {
            if (Equals(comandoZoomOut, value)) return;
            comandoZoomOut = value;
            OnPropertyChanged("ComandoZoomOut");
        }
    }

    public float Velocidade
    {
        get { return velocidade; }
        set
        {
            // Exact float comparison. NaN never equals itself, so assigning NaN notifies every
            // time.
            if (velocidade == value) return;
            velocidade = value;
            OnPropertyChanged("Velocidade");
        }
    }

    public float DoseReal
    {
        get { return doseReal; }
        set
        {
            // A dose differing by any fraction, e.g. 1.0 to 1.0001, counts as a change and
            // notifies.
            if (doseReal == value) return;
            doseReal = value;
            OnPropertyChanged("DoseReal");
        }
    }

    public float ErroDaDose
    {
        get { return erroDaDose; }
        set
        {
            if (erroDaDose == value) return;
            erroDaDose = value;
            OnPropertyChanged("ErroDaDose");
        }
    }

    /// <summary>
    /// Black at alpha 0x66, which is 102 of 255, about 40% opaque. It is get-only, so it never
    /// notifies.
    /// </summary>
    public Color BorderColor { get; } = Color.FromArgb(0x66, 0x00, 0x00, 0x00);

    public float RPM
    {
        get { return rPM; }
        set
        {
            if (rPM == value) return;
            rPM = value;
            OnPropertyChanged("RPM");
        }
    }

    /// <summary>
    /// Starts as an empty collection rather than null, so bindings can enumerate it before any
    /// ranges are set.
    /// </summary>
    private ReadOnlyCollection<ColorRange> ranges = new List<ColorRange>().AsReadOnly();

    public ReadOnlyCollection<ColorRange> Ranges
    {
        get { return ranges; }
        set
        {
            // ReadOnlyCollection keeps reference equality, so a new wrapper with identical
            // contents still notifies.
            if (Equals(ranges, value)) return;
            ranges = value;
            OnPropertyChanged("Ranges");
        }
    }

    /// <summary>
    /// The default in legendaAtual is the first entry of this list.
    /// </summary>
    private ReadOnlyCollection<string> legendas = new List<string> { "Natural Jenk Breaks", "Quantil", "Same Range", "Standard Deviation" }.AsReadOnly();

    public ReadOnlyCollection<string> Legendas
    {
        get { return legendas; }
        set
        {
            if (Equals(legendas, value)) return;
            legendas = value;
            OnPropertyChanged("Legendas");
        }
    }

    private ReadOnlyCollection<string> sensores = new List<string> { "Erro da dose", "Dose real", "RPM real", "Velocidade" }.AsReadOnly();

    public ReadOnlyCollection<string> Sensores
    {
        get { return sensores; }
        set
        {
            if (Equals(sensores, value)) return;
            sensores = value;
            OnPropertyChanged("Sensores");
        }
    }

    private ReadOnlyCollection<string> produtos = new List<string> { "Produto 1", "Produto 2", "Produto 3" }.AsReadOnly();

    public ReadOnlyCollection<string> Produtos
    {
        get { return produtos; }
        set
        {
            if (Equals(produtos, value)) return;
            produtos = value;
            OnPropertyChanged("Produtos");
        }
    }

    /// <summary>
    /// The setter does not check that a value belongs to Legendas, so any string is accepted.
    /// </summary>
    private string legendaAtual = "Natural Jenk Breaks";

    public string LegendaAtual
    {
        get { return legendaAtual; }
        set
        {
            // Ordinal comparison: values differing only in case count as a change. A null value is
            // compared without throwing.
            if (string.Equals(legendaAtual, value, StringComparison.Ordinal)) return;
            legendaAtual = value;
            OnPropertyChanged("LegendaAtual");
        }
    }

    /// <summary>
    /// Matches the first entry of the sensor list.
    /// </summary>
    private string sensorAtual = "Erro da dose";

    public string SensorAtual
    {
        get { return sensorAtual; }
        set
        {
            if (string.Equals(sensorAtual, value, StringComparison.Ordinal)) return;
            sensorAtual = value;
            OnPropertyChanged("SensorAtual");
        }
    }

    /// <summary>
    /// Matches the first entry of the product list.
    /// </summary>
    private string produtoAtual = "Produto 1";

    public string ProdutoAtual
    {
        get { return produtoAtual; }
        set
        {
            if (string.Equals(produtoAtual, value, StringComparison.Ordinal)) return;
            produtoAtual = value;
            OnPropertyChanged("ProdutoAtual");
        }
    }

    /// <summary>
    /// This explicit implementation only forwards to the base Dispose; the class releases nothing
    /// itself.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();
}
