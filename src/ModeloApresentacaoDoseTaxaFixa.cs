/*
 * Edits one dose value for a liquid controller. On run start, Dose is loaded from the controller's
 * P1 theoretical dose. Each later edit recomputes HabilitarSalvar against that stored dose. Saving
 * first pushes Dose to the controller through TrocarComando and then runs the base save. On
 * success it fires ShowPopupSalvar and disables saving. ShowPopupSalvar must be assigned before
 * the run starts, because OnRunStarting requires it.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

using System.Threading.Tasks;
using System.Windows.Input;

public partial class ModeloApresentacaoDoseTaxaFixa : ModeloApresentacaoControladorLiquidoIdentidade
{
    private ICommand showPopupSalvar;
    private float dose;
    private bool _habilitarSalvar;

    public ModeloApresentacaoDoseTaxaFixa(Bus bus, NavigationController navigationController, MessageDialog messageDialog, System.Threading.SynchronizationContext synchronizationContext)
        : base(bus, messageDialog, synchronizationContext, navigationController)
    {
    }

    public ICommand ShowPopupSalvar
    {
        get { return showPopupSalvar; }
        set
        {
            if (object.Equals(showPopupSalvar, value)) return;
            showPopupSalvar = value;
            OnPropertyChanged("ShowPopupSalvar");
        }
    }

    public float Dose
    {
        get { return dose; }
        set
        {
            // Exact float comparison: setting the same value skips OnDoseChanged and the
            // notification.
            if (dose == value) return;
            dose = value;
            OnDoseChanged();
            OnPropertyChanged("Dose");
        }
    }

    public bool HabilitarSalvar
    {
        get { return this._habilitarSalvar; }
        set
        {
            if (this._habilitarSalvar == value) return;
            this._habilitarSalvar = value;
            OnPropertyChanged("HabilitarSalvar");
        }
    }

    protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
    {
        await base.OnRunStarting(input).WithSync();

        // These checks run after the base start, so ModeloControlador must be set by then.
        Requires.NotNull(ModeloControlador, "ModeloControlador");
        Requires.NotNull(ShowPopupSalvar, "ShowPopupSalvar");

        // A null P1 dose becomes 0. Through the setter, the loaded value equals the reference it
        // is compared with, so HabilitarSalvar becomes false.
        Dose = ModeloControlador.Sensores.DoseTeoricaP1 ?? 0;
    }

    protected override async Task<bool> TaskComandoSalvar()
    {
        // Runs before the base save and whatever its result, so the controller holds the edited
        // dose even when saving fails.
        ModeloControlador.TrocarComando(Dose);

        var resultado = await base.TaskComandoSalvar().WithSync();

        if (resultado)
        {
            ShowPopupSalvar.Execute(null);
            // A later edit re-enables saving only when the new dose differs from P1 again.
            HabilitarSalvar = false;
        }
        return resultado;
    }

    /// <summary>
    /// With no controller the reference is 0, so a dose of 2.5 enables saving and 0 disables it.
    /// </summary>
    private void OnDoseChanged()
    {
        // Save is offered while the edited dose differs from the controller's P1 dose.
        HabilitarSalvar = Dose != (ModeloControlador?.Sensores.DoseTeoricaP1 ?? 0);
    }
}
