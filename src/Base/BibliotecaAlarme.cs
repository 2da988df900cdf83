/*
 * Holds one alarm entry for display: its identity, a localized type name, a description, the time
 * it occurred, a critical flag, and date and time text built from that time. Each constructor
 * fills every property once. After that, each setter raises PropertyChanged only when the value
 * really changes, so bound views refresh only on real edits. The third constructor looks up the
 * type name from the current culture and the description from the alarm identity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Solribex.Dominio.Mensagens.ModuloValores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;

public class BibliotecaAlarme : INotifyPropertyChanged
{
    public BibliotecaAlarme(IdentidadeAlarme identidade, string nomePortugues, CoarseSolribexEpochDateTime dataHora, bool critico = false)
    {
        IdentidadeAlarme = identidade;
        TipoAlarme = nomePortugues;
        DataOcorrencia = dataHora;
        Critico = critico;
        // Data joins day, month and year with " / ", and Hora joins hour and minute with " : ".
        // They are built only in the constructors, so later assigning DataOcorrencia leaves both
        // strings unchanged.
        Data = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
        Hora = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
        Descricao = string.Empty;
    }

    public BibliotecaAlarme()
    {
        // Default entry: a new identity, empty texts, the current time and not critical.
        IdentidadeAlarme = new IdentidadeAlarme();
        Descricao = string.Empty;
        TipoAlarme = string.Empty;
        DataOcorrencia = CoarseSolribexEpochDateTime.Now;
        Critico = false;
        Data = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
        Hora = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
    }

    public BibliotecaAlarme(IdentidadeAlarme identidade, TraducoesNome traducoesNome,
        CoarseSolribexEpochDateTime dataHora, bool critico = false)
    {
        IdentidadeAlarme = identidade;
        // This runs while the descricao field still holds its default. For identities other than
        // the two checked, that default is what gets stored.
        Descricao = CarregarDescricaoTipoAlarme(identidade);
        TipoAlarme = CarregarCulture(traducoesNome);
        DataOcorrencia = dataHora;
        Critico = critico;
        Data = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
        Hora = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private IdentidadeAlarme identidadeAlarme;
    public IdentidadeAlarme IdentidadeAlarme
    {
        get => identidadeAlarme;
        set
        {
            // The comparison uses the identity type's own equality. An equal value returns early,
            // so no event is raised.
            if (identidadeAlarme == value)
                return;
            identidadeAlarme = value;
            OnPropertyChanged(nameof(IdentidadeAlarme));
        }
    }

    private string descricao;
    public string Descricao
    {
        get => descricao;
        set
        {
            // Ordinal comparison, so a value that differs only in letter case still counts as a
            // change and raises the event.
            if (string.Equals(descricao, value, StringComparison.Ordinal))
                return;
            descricao = value;
            OnPropertyChanged(nameof(Descricao));
        }
    }

    private string tipoAlarme;
    public string TipoAlarme
    {
        get => tipoAlarme;
        set
        {
            if (string.Equals(tipoAlarme, value, StringComparison.Ordinal))
                return;
            tipoAlarme = value;
            OnPropertyChanged(nameof(TipoAlarme));
        }
    }

    private CoarseSolribexEpochDateTime dataOcorrencia;
    public CoarseSolribexEpochDateTime DataOcorrencia
    {
        get => dataOcorrencia;
        set
        {
            if (dataOcorrencia == value)
                return;
            dataOcorrencia = value;
            OnPropertyChanged(nameof(DataOcorrencia));
        }
    }

    /// <summary>
    /// Get-only and set only by the constructors, so the flag cannot change for the life of the
    /// instance.
    /// </summary>
    public bool Critico { get; }

    private string data;
    public string Data
    {
        get => data;
        set
        {
            if (string.Equals(data, value, StringComparison.Ordinal))
                return;
            data = value;
            OnPropertyChanged(nameof(Data));
        }
    }

    private string hora;
    public string Hora
    {
        get => hora;
        set
        {
            if (string.Equals(hora, value, StringComparison.Ordinal))
                return;
            hora = value;
            OnPropertyChanged(nameof(Hora));
        }
    }

    /// <summary>
    /// During construction nothing has subscribed yet, so the setter calls made there raise no
    /// visible events.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Generic form of the setter pattern. It returns false and raises nothing when the default
    /// equality comparer finds the values equal. Otherwise it stores the value, raises the event
    /// for the calling member's name and returns true.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private string CarregarCulture(TraducoesNome traducoesNome)
    {
        // Exact string match on the culture name. Any culture not matched below falls through to
        // the Portuguese name.
        if (CultureInfo.CurrentCulture.Name == "pt-br")
        {
            return traducoesNome.NomePortugues;
        }

        if (CultureInfo.CurrentCulture.Name == "es-AR")
        {
            return traducoesNome.NomeEspanhol;
        }

        if (CultureInfo.CurrentCulture.Name == "en-US")
        {
            return traducoesNome.NomeIngles;
        }

        return traducoesNome.NomePortugues;
    }

    private string CarregarDescricaoTipoAlarme(IdentidadeAlarme identidade)
    {
        if (identidade == FabricaIdentidadeAlarmePulverizacao.CapacidadeDoTanque)
        {
            // This assigns through the property rather than the field, so the setter's change
            // check and event apply.
            Descricao = "CapacidadeTanqueMinimaLitros";
        }
        else if (identidade == FabricaIdentidadeAlarmePulverizacao.VazaoMinima)
        {
            Descricao = "VazaoMinima";
        }

        return Descricao;
    }
}
