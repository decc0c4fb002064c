/*
 * Backs the new-exam form with free-text fields bound by the view. Aplicar fills the form from an
 * agenda row. SalvarAsync checks the input, builds a Procedimento, initializes the repository and
 * inserts the exam. Only Status announces its own changes; the other fields are announced
 * explicitly after bulk changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using Microsoft.Data.Sqlite;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// Cadastro de exame novo na estacao Mac: o operador preenche paciente,
/// tipo, convenio e data e salva o exame no SQLite local.
/// </summary>
public sealed class NovoProcedimentoViewModel : INotifyPropertyChanged
{
    private readonly OblaVoRepository _repositorio;

    public NovoProcedimentoViewModel(OblaVoRepository repositorio)
    {
        _repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
        // The default date uses the pt-BR "dd/MM/yyyy HH:mm" form, the same form SalvarAsync falls
        // back to when the date is blank.
        Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR"));
    }

    public string Paciente { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Convenio { get; set; } = string.Empty;
    public string Local { get; set; } = string.Empty;
    public string Registro { get; set; } = string.Empty;
    public string Nascimento { get; set; } = string.Empty;
    public string Sexo { get; set; } = string.Empty;
    public string Telefone { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;

    private string _status = "Preencha o paciente e clique em salvar.";
    public string Status
    {
        get => _status;
        private set
        {
            // The ordinal comparison skips the notification when the same message is set twice in
            // a row.
            if (string.Equals(_status, value, StringComparison.Ordinal))
            {
                return;
            }
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>Preenche o cadastro a partir de uma linha da agenda, para virar exame sem redigitar.</summary>
    public void Aplicar(string paciente, string tipo, string convenio, string registro, string telefone, string data)
    {
        Paciente = paciente ?? string.Empty;
        Tipo = tipo ?? string.Empty;
        Convenio = convenio ?? string.Empty;
        Registro = registro ?? string.Empty;
        Telefone = telefone ?? string.Empty;
        // A blank date keeps the current value instead of wiping it, and null arguments become
        // empty strings. Local, Nascimento and Sexo are not touched, so they keep whatever was
        // typed before.
        if (!string.IsNullOrWhiteSpace(data))
        {
            Data = data;
        }
        OnPropertyChanged(nameof(Paciente));
        OnPropertyChanged(nameof(Tipo));
        OnPropertyChanged(nameof(Convenio));
        OnPropertyChanged(nameof(Registro));
        OnPropertyChanged(nameof(Telefone));
        OnPropertyChanged(nameof(Data));
        Status = "Dados do agendamento carregados. Confira e salve o exame.";
    }

    /// <summary>Grava o exame no SQLite desta estacao e devolve o numero novo; 0 quando nao gravou.</summary>
    public async Task<long> SalvarAsync(CancellationToken cancellationToken = default)
    {
        // Only the patient name is required, and whitespace alone counts as missing; the database
        // is not touched in that case.
        if (string.IsNullOrWhiteSpace(Paciente))
        {
            Status = "O nome do paciente é obrigatório.";
            return 0;
        }
        try
        {
            var procedimento = new Procedimento
            {
                Nome = Paciente.Trim(),
                Data = string.IsNullOrWhiteSpace(Data) ? DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")) : Data.Trim(),
                Tipo = Tipo?.Trim(),
                Convenio = Convenio?.Trim(),
                Local = Local?.Trim(),
                CRM = Registro?.Trim(),
                DataNascimento = Nascimento?.Trim(),
                Sexo = Sexo?.Trim(),
                Telefone = Telefone?.Trim(),
                Deletado = 0,
                Upload = 0
            };
            await _repositorio.InitializeAsync(cancellationToken);
            var numero = await _repositorio.CreateProcedureAsync(procedimento, cancellationToken);
            // Any number above zero counts as a created exam; otherwise every field stays filled
            // so the operator can try again.
            Status = numero > 0
                ? "Exame " + numero + " criado em " + procedimento.Data + " para " + procedimento.Nome + "."
                : "O banco não devolveu o número do exame.";
            if (numero > 0)
            {
                // Limpa so o que identifica o paciente; os demais campos ficam como padrao para o proximo exame.
                Paciente = string.Empty;
                Nascimento = string.Empty;
                Telefone = string.Empty;
                OnPropertyChanged(nameof(Paciente));
                OnPropertyChanged(nameof(Nascimento));
                OnPropertyChanged(nameof(Telefone));
            }
            return numero;
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException or IOException)
        {
            Status = "Não foi possível gravar o exame: " + ex.Message;
            return 0;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
