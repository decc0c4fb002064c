/*
 * Fills the Mac home-screen panel. AtualizarAsync loads the settings, counts today's exams through
 * the agenda and works out the cleaning status. It then passes the count and the cleaning status
 * to the panel service and copies the summary texts it returns into the properties. After that it
 * queries the repository's procedures and shows the first row returned. Status is announced once
 * at the start as a progress message; everything else is announced only after all the awaits
 * finish.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>
/// Painel da tela inicial da estacao Mac: resumos do dia, do mes, da midia e da nuvem mais o estado da limpeza,
/// lidos do acervo local (SQLite deste computador) e das configuracoes.
/// </summary>
public sealed class InicioMacViewModel : INotifyPropertyChanged
{
    private readonly OblaVoPaths _caminhos;
    private readonly OblaVoRepository _repositorio;
    private readonly AgendaMacService _agenda;
    private readonly ConfiguracoesMacService _configuracoes;
    private readonly PainelDaTelaInicialService _painel;

    public InicioMacViewModel(OblaVoPaths caminhos, AgendaMacService agenda, ConfiguracoesMacService configuracoes)
    {
        _caminhos = caminhos ?? throw new ArgumentNullException(nameof(caminhos));
        // The repository built here is shared with the panel service and used again for the
        // latest-exam query.
        _repositorio = new OblaVoRepository(new OblaVoDatabase(caminhos));
        _painel = new PainelDaTelaInicialService(_repositorio);
        _agenda = agenda ?? throw new ArgumentNullException(nameof(agenda));
        _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
    }

    public string ResumoDoDia { get; private set; } = "Atualize o painel para ver os numeros do dia.";
    public string ResumoDoMes { get; private set; } = string.Empty;
    public string ResumoDaMidia { get; private set; } = string.Empty;
    public string ResumoDaNuvem { get; private set; } = string.Empty;
    public string Limpeza { get; private set; } = "Limpeza do equipamento ainda nao registrada.";
    public string Status { get; private set; } = "Painel pronto para atualizar.";

    /// <summary>Ultimo exame do acervo, para o operador conferir de relance que o banco e o deste Mac.</summary>
    public string UltimoExame { get; private set; } = string.Empty;

    /// <summary>
    /// Built only from the paths and never announced through PropertyChanged.
    /// </summary>
    public string CaminhoDosDados =>
        "Dados deste computador: " + _caminhos.RootDirectory + Environment.NewLine +
        "Banco: " + _caminhos.DatabasePath + Environment.NewLine +
        "Midia: " + _caminhos.MediaDirectory + Environment.NewLine +
        "Laudos gerados: " + _caminhos.ReportDirectory;

    public async Task AtualizarAsync(CancellationToken cancellationToken = default)
    {
        Status = "Lendo o acervo local...";
        OnPropertyChanged(nameof(Status));

        var configuracoes = await _configuracoes.CarregarAsync(cancellationToken);
        // DateTime.Today is the local calendar date, so the count covers the whole day regardless
        // of the current time.
        var exames = await _agenda.ContarDoDiaAsync(DateTime.Today, cancellationToken);
        var limpeza = ConfiguracoesMacService.SituacaoDaLimpeza(configuracoes);
        PainelMac painel = await _painel.CarregarAsync(exames, limpeza, cancellationToken);

        ResumoDoDia = painel.ResumoDoDia;
        ResumoDoMes = painel.ResumoDoMes;
        ResumoDaMidia = painel.ResumoDaMidia;
        ResumoDaNuvem = painel.ResumoDaNuvem;
        Limpeza = painel.Limpeza;
        // No culture is given, so the "/" in the format becomes the current culture's date
        // separator.
        Status = "Painel atualizado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ".";

        // With a null filter, the first row returned is shown as the latest exam, so what appears
        // here depends on the order the query returns.
        var ultimo = await _repositorio.QueryProceduresAsync(null, cancellationToken);
        UltimoExame = ultimo.Count == 0
            ? "Nenhum exame no acervo deste computador ainda."
            : "Ultimo exame do acervo: " + ultimo[0].IdProcedimento + " — " + (ultimo[0].Nome ?? "sem nome") + " (" + (ultimo[0].Data ?? "sem data") + ")";

        // If any await above throws, none of these notifications fire and the screen keeps the
        // "Lendo o acervo local..." status.
        OnPropertyChanged(nameof(ResumoDoDia));
        OnPropertyChanged(nameof(ResumoDoMes));
        OnPropertyChanged(nameof(ResumoDaMidia));
        OnPropertyChanged(nameof(ResumoDaNuvem));
        OnPropertyChanged(nameof(Limpeza));
        OnPropertyChanged(nameof(UltimoExame));
        OnPropertyChanged(nameof(Status));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
