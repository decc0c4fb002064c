/*
 * Loads the Mac audit trail and the recycle bin of exams from the local repository, each as an
 * observable list with a one-line summary. CarregarAsync reads up to 60 items of each in turn and
 * replaces the lists' contents. Change notifications for the two summaries are raised only after
 * both lists are filled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// Telas de auditoria e lixeira da estacao Mac.
/// </summary>
public sealed class AuditoriaMacViewModel : INotifyPropertyChanged
{
    private readonly AuditoriaMacService _auditoria;

    public ObservableCollection<EventoDeAuditoria> Eventos { get; } = [];
    public ObservableCollection<ExameNaLixeira> Lixeira { get; } = [];

    public string ResumoEventos { get; private set; } = "Abra a tela para ler a trilha.";
    public string ResumoLixeira { get; private set; } = "Lixeira ainda nao lida.";

    public AuditoriaMacViewModel(OblaVoPaths caminhos)
    {
        _auditoria = new AuditoriaMacService(new OblaVoRepository(new OblaVoDatabase(caminhos)));
    }

    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<EventoDeAuditoria> eventos = await _auditoria.ListarEventosAsync(60, cancellationToken);
        // Clearing and refilling keeps the same collection instance bound to the view, which
        // receives one reset and then one add per item.
        Eventos.Clear();
        foreach (var evento in eventos)
        {
            Eventos.Add(evento);
        }

        IReadOnlyList<ExameNaLixeira> lixeira = await _auditoria.ListarLixeiraAsync(60, cancellationToken);
        Lixeira.Clear();
        foreach (var exame in lixeira)
        {
            Lixeira.Add(exame);
        }

        ResumoEventos = Eventos.Count == 0
            ? "Nenhum evento de auditoria gravado neste computador ainda."
            : Eventos.Count + " evento(s), mais recentes primeiro.";
        ResumoLixeira = Lixeira.Count == 0
            ? "Lixeira vazia: nenhum exame excluido."
            : Lixeira.Count + " exame(s) na lixeira (exclusao recuperavel).";
        // The summaries have private setters that raise nothing, so these calls are what make the
        // view show the new text.
        Avisar(nameof(ResumoEventos));
        Avisar(nameof(ResumoLixeira));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Avisar(string nome)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
