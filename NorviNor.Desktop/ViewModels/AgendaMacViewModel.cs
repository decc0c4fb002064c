using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// Tela da agenda do consultório no Mac: ver os dias escolhidos, marcar um
/// novo horário e mudar o status dos agendamentos.
/// </summary>
public sealed class AgendaMacViewModel : INotifyPropertyChanged
{
    private readonly AgendaMacService _servico;

    /// <summary>Construtor da tela da agenda.</summary>
    public AgendaMacViewModel(AgendaMacService servico)
    {
        // The field is pre-filled with the current date and time, so the attendant can adjust it
        // instead of typing it all; it is read back through TentarLerData.
        _servico = servico ?? throw new ArgumentNullException(nameof(servico));
        DataTexto = DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr);
    }

    /// <summary>Agendamentos do período escolhido, prontos para a tabela.</summary>
    public ObservableCollection<CompromissoMac> Itens { get; } = [];

    /// <summary>Paciente do novo agendamento.</summary>
    public string Paciente { get; set; } = string.Empty;

    /// <summary>Telefone do novo agendamento.</summary>
    public string Telefone { get; set; } = string.Empty;

    /// <summary>Tipo do exame ou consulta.</summary>
    public string Tipo { get; set; } = string.Empty;

    /// <summary>Convênio ou particular do novo agendamento.</summary>
    public string Convenio { get; set; } = string.Empty;

    /// <summary>Profissional que atenderá.</summary>
    public string Profissional { get; set; } = string.Empty;

    /// <summary>Data em que o agendamento acontece (dd/MM/aaaa).</summary>
    public string DataTexto { get; set; } = string.Empty;

    /// <summary>Duração em minutos do novo agendamento.</summary>
    public string Duracao { get; set; } = "30";

    /// <summary>Anotação livre do agendamento.</summary>
    public string Observacao { get; set; } = string.Empty;

    /// <summary>Última mensagem da tela, para o atendente.</summary>
    public string Status { get; private set; } = "Abra a agenda para carregar os agendamentos.";

    /// <summary>Caminho da base local no Mac.</summary>
    public string Arquivo => $"Agenda deste computador: {_servico.Arquivo}";

    /// <summary>Resumo do que está aparecendo.</summary>
    public string Resumo => Itens.Count == 0
        ? "Nenhum agendamento no periodo escolhido."
        : $"{Itens.Count} agendamento(s) no periodo escolhido.";

    /// <summary>Ação que abre o exame de um paciente.</summary>
    public Action<CompromissoMac>? AoSolicitarExame { get; set; }

    /// <summary>Ação que manda avisar o paciente por WhatsApp.</summary>
    public Func<CompromissoMac, Task>? AoAvisarWhatsApp { get; set; }

    /// <summary>Agendamento que está sendo visto ou editado.</summary>
    public CompromissoMac? Selecionado { get; set; }

    /// <summary>Carrega os agendamentos de hoje.</summary>
    public async Task CarregarHojeAsync(CancellationToken cancellationToken = default)
    {
        // Both ends are today at midnight; whether the whole day comes back depends on how
        // ListarAsync treats the upper bound.
        await CarregarAsync(DateTime.Today, DateTime.Today, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Carrega os agendamentos desta semana.</summary>
    public async Task CarregarSemanaAsync(CancellationToken cancellationToken = default)
    {
        // Seven days counting today: from today to six days ahead, for example 10/03 to 16/03.
        await CarregarAsync(DateTime.Today, DateTime.Today.AddDays(6), cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Carrega todos os agendamentos do computador.</summary>
    public async Task CarregarTudoAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<CompromissoMac> lista = await _servico.ListarTudoAsync(cancellationToken).ConfigureAwait(true);
        Trocar(lista);
        Status = $"Todos os agendamentos do computador ({Itens.Count}).";
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Carrega os agendamentos de um período escolhido pelo atendente.</summary>
    public async Task CarregarAsync(DateTime de, DateTime ate, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<CompromissoMac> lista = await _servico.ListarAsync(de, ate, cancellationToken).ConfigureAwait(true);
        Trocar(lista);
        Status = $"Agendamentos de {de.ToString("dd/MM/yyyy", PtBr)} a {ate.ToString("dd/MM/yyyy", PtBr)}.";
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Marca um horário usando os campos digitados na tela.</summary>
    public async Task AgendarAsync(CancellationToken cancellationToken = default)
    {
        // Only the name is required; telephone, type and the other fields may be empty and are
        // saved as empty strings after Trim.
        if (string.IsNullOrWhiteSpace(Paciente))
        {
            Status = "O nome do paciente e obrigatorio para agendar.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        // A text with only the date, such as 23/09/2026, is accepted and becomes midnight of that
        // day.
        if (!TentarLerData(DataTexto, out DateTime quando))
        {
            Status = "Data e hora invalidas. Use o formato dd/MM/aaaa HH:mm (por exemplo 23/09/2026 14:30).";
            OnPropertyChanged(nameof(Status));
            return;
        }

        CompromissoMac compromisso = new()
        {
            Paciente = Paciente.Trim(),
            Telefone = (Telefone ?? string.Empty).Trim(),
            Tipo = (Tipo ?? string.Empty).Trim(),
            Convenio = (Convenio ?? string.Empty).Trim(),
            Profissional = (Profissional ?? string.Empty).Trim(),
            Quando = quando,
            DuracaoMinutos = LerDuracao(),
            Observacao = (Observacao ?? string.Empty).Trim(),
        };

        // If the save fails, the exception propagates and the fields typed in stay filled in,
        // because the clearing only happens afterwards.
        long id = await _servico.AgendarAsync(compromisso, cancellationToken).ConfigureAwait(true);
        Status = $"Agendamento {id} gravado para {compromisso.QuandoTexto} ({compromisso.Paciente}).";
        // Type, health plan, professional, date and duration are kept on purpose so the next
        // booking can be entered faster.
        Paciente = string.Empty;
        Telefone = string.Empty;
        Observacao = string.Empty;
        OnPropertyChanged(nameof(Paciente));
        OnPropertyChanged(nameof(Telefone));
        OnPropertyChanged(nameof(Observacao));
        OnPropertyChanged(nameof(Status));
        // After booking it reloads only today, so a booking made for another day does not appear
        // in the list just refreshed.
        await CarregarHojeAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Marca o agendamento selecionado com o status informado.</summary>
    public async Task MarcarStatusAsync(string status, CancellationToken cancellationToken = default)
    {
        if (Selecionado is null)
        {
            Status = "Escolha um agendamento na lista primeiro.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        // The status text goes to the service exactly as received; here there is no validation of
        // the allowed values.
        await _servico.AlterarStatusAsync(Selecionado.Id, status, cancellationToken).ConfigureAwait(true);
        Status = $"Agendamento {Selecionado.Id} marcado como {status}.";
        OnPropertyChanged(nameof(Status));
        // It reloads the whole agenda and not the period that was on screen, so any filter by day
        // or week is undone.
        await CarregarTudoAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Exclui o agendamento selecionado.</summary>
    public async Task ExcluirSelecionadoAsync(CancellationToken cancellationToken = default)
    {
        if (Selecionado is null)
        {
            Status = "Escolha um agendamento na lista primeiro.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        // The Id is copied before the await so the message and the reload use the same agenda item
        // even if the selection changes meanwhile.
        long id = Selecionado.Id;
        bool removido = await _servico.ExcluirAsync(id, cancellationToken).ConfigureAwait(true);
        // False means the record no longer existed; this is treated as a message, not as an error.
        Status = removido ? $"Agendamento {id} excluido." : $"Agendamento {id} nao estava mais na agenda.";
        OnPropertyChanged(nameof(Status));
        await CarregarTudoAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Pede a abertura do exame do agendamento selecionado.</summary>
    public void IniciarExame()
    {
        if (Selecionado is null)
        {
            Status = "Escolha um agendamento na lista primeiro.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        // With no action attached, nothing happens and Status is not changed.
        AoSolicitarExame?.Invoke(Selecionado);
    }

    /// <summary>Tenta avisar o paciente do agendamento selecionado pelo WhatsApp.</summary>
    public async Task AvisarAsync(CancellationToken cancellationToken = default)
    {
        if (Selecionado is null)
        {
            Status = "Escolha um agendamento na lista primeiro.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        if (AoAvisarWhatsApp is null)
        {
            Status = "O aviso por WhatsApp nao esta ligado nesta tela.";
            OnPropertyChanged(nameof(Status));
            return;
        }

        // The message only says it went to the queue; the actual sending depends on the attached
        // action, and an exception from it propagates without updating Status.
        await AoAvisarWhatsApp(Selecionado).ConfigureAwait(true);
        Status = $"Aviso do agendamento {Selecionado.Id} enviado para a fila do WhatsApp.";
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>Lê a data do campo da tela aceitando os jeitos comuns de digitar.</summary>
    public static bool TentarLerData(string texto, out DateTime quando)
    {
        // Exact formats are tried first; the order matters only between patterns that accept the
        // same text.
        string[] formatos = ["dd/MM/yyyy HH:mm", "dd/MM/yyyy H:mm", "yyyy-MM-dd HH:mm", "dd/MM/yyyy"];
        if (DateTime.TryParseExact((texto ?? string.Empty).Trim(), formatos, PtBr, DateTimeStyles.None, out quando))
        {
            return true;
        }

        // General pt-BR parsing as a fallback, so the day still comes before the month in
        // ambiguous dates such as 03/04.
        return DateTime.TryParse((texto ?? string.Empty).Trim(), PtBr, DateTimeStyles.None, out quando);
    }

    private int LerDuracao()
    {
        // Outside 5 to 480 minutes, empty or non-numeric input, the duration becomes 30 without
        // telling the attendant.
        if (!int.TryParse((Duracao ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutos) || minutos < 5 || minutos > 480)
        {
            return 30;
        }

        return minutos;
    }

    private void Trocar(IReadOnlyList<CompromissoMac> itens)
    {
        // It empties and refills the same collection instead of replacing it, because Itens has no
        // setter and the screen stays bound to this instance.
        Itens.Clear();
        foreach (CompromissoMac item in itens)
        {
            Itens.Add(item);
        }

        OnPropertyChanged(nameof(Resumo));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// Fixed culture for dd/MM, independent of the language set on the Mac.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Evento de mudança das propriedades para o Avalonia atualizar a tela.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
