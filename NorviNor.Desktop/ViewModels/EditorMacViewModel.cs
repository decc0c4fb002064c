/*
 * Drives the Mac video editor screen. It lists videos from the media folder and from the editor's
 * own output folder, and shows the chosen file's duration and resolution. It passes cut, resize,
 * frame-grab and join requests to the editing service. Text inputs are parsed leniently by
 * LerNumero, and CaminhoDeSaida gives every output a name with a time stamp inside PastaDeSaida.
 * After producing a video, the operations reload the list and then set Status to the service's
 * message. Notifications are raised by hand through Avisar, because the settable text properties
 * raise none.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>Editor de video da estacao Mac: escolher, cortar, redimensionar, extrair quadro e juntar MP4.</summary>
public sealed class EditorMacViewModel : INotifyPropertyChanged
{
    private readonly OblaVoPaths _caminhos;
    private readonly EditorMacService _editor = new();

    public ObservableCollection<string> Videos { get; } = [];
    /// <summary>
    /// Holds paths in the order they were added, and the same file can appear more than once,
    /// because AdicionarParaJuntar does not check for duplicates.
    /// </summary>
    public ObservableCollection<string> ParaJuntar { get; } = [];

    public string Versao { get; private set; } = "Procurando o FFmpeg deste computador...";
    public string Info { get; private set; } = "Escolha um video da lista para ver duracao e resolucao.";
    public string Status { get; private set; } = "Abra a tela do editor para carregar os videos do acervo.";

    /// <summary>
    /// These inputs stay raw text and raise no notification; they are parsed only when an operation
    /// runs.
    /// </summary>
    public string Inicio { get; set; } = "0";
    public string Duracao { get; set; } = "10";
    public string Altura { get; set; } = "720";
    public string NomeDoArquivo { get; set; } = "editado";

    public EditorMacViewModel(OblaVoPaths caminhos)
    {
        _caminhos = caminhos ?? throw new ArgumentNullException(nameof(caminhos));
        // The output folder is only computed here; CaminhoDeSaida and AbrirPastaDeSaidaAsync
        // create it when it is needed.
        PastaDeSaida = Path.Combine(caminhos.RootDirectory, "Editor");
    }

    /// <summary>Abre a tela de captura para gravar o video que vai ser editado depois.</summary>
    public Action? AoAbrirCaptura { get; set; }

    /// <summary>Arquivo escolhido na caixa de videos (null ou vazio quando nada esta escolhido).</summary>
    public string? Selecionado { get; set; }

    public string PastaDeSaida { get; }

    /// <summary>
    /// Counts both the media-folder videos and the editor outputs, while the Status set in
    /// CarregarAsync looks only at the media folder. A computer with only edited files therefore
    /// shows a non-zero summary together with the empty-collection status.
    /// </summary>
    public string Resumo => Videos.Count == 0
        ? "Nenhum video encontrado na pasta de midia deste computador."
        : Videos.Count + " video(s) na pasta de midia.";

    /// <summary>Procura o FFmpeg e carrega as gravacoes do acervo e da pasta do editor na caixa de escolha.</summary>
    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        Versao = await _editor.VersaoAsync(cancellationToken).ConfigureAwait(true);
        var videosDoAcervo = EditorMacService.ListarVideos(_caminhos.MediaDirectory, 200);
        Videos.Clear();
        foreach (var video in videosDoAcervo)
        {
            Videos.Add(video);
        }
        // Up to 200 media videos are added first and up to 50 editor outputs after them, so edited
        // files come after the source recordings in the list.
        foreach (var video in EditorMacService.ListarVideos(PastaDeSaida, 50))
        {
            Videos.Add(video);
        }
        Status = videosDoAcervo.Count == 0
            ? "Nenhum video no acervo ainda. Grave pela tela de captura para o editor ter o que editar."
            : "Pronto para editar. Arquivos novos saem em " + PastaDeSaida + ".";
        Avisar(nameof(Versao));
        Avisar(nameof(Resumo));
        Avisar(nameof(Status));
    }

    public async Task AnalisarAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Selecionado))
        {
            Info = "Escolha um video da lista.";
            Avisar(nameof(Info));
            return;
        }
        var dados = await _editor.AnalisarAsync(Selecionado, cancellationToken).ConfigureAwait(true);
        // A null result covers both a missing file and a failed read. The "hh" format shows only
        // the hours part of the TimeSpan, so a duration of 1:02:05 shows as "01:02:05", and any
        // whole days are dropped.
        Info = dados is null
            ? "Nao consegui ler " + Path.GetFileName(Selecionado) + " (arquivo ausente ou FFmpeg indisponivel)."
            : dados.Nome + "  |  duracao " + dados.Duracao.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                + "  |  " + dados.Largura + "x" + dados.Altura + "  |  " + Selecionado;
        Avisar(nameof(Info));
    }

    public async Task CortarAsync(CancellationToken cancellationToken = default)
    {
        if (!TemSelecionado(out var entrada))
        {
            return;
        }
        // For example, "12,5" reads as 12.5, while text that cannot be parsed or a negative value
        // falls back to 0. For Duracao, "0" parses as 0 and is caught by the guard below, but "-3"
        // falls back to 10.
        var inicio = LerNumero(Inicio, 0);
        var duracao = LerNumero(Duracao, 10);
        if (duracao <= 0)
        {
            Status = "Informe a duracao em segundos (maior que zero).";
            Avisar(nameof(Status));
            return;
        }
        var saida = CaminhoDeSaida(".mp4");
        // After a successful cut the list is reloaded so the new file shows up in the selection
        // box; the status message is published after that reload, which would overwrite it.
        var resultado = await _editor.CortarAsync(entrada, Math.Max(0, inicio), duracao, saida, cancellationToken).ConfigureAwait(true);
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
        Status = resultado.Mensagem;
        Avisar(nameof(Status));
    }

    public async Task RedimensionarAsync(CancellationToken cancellationToken = default)
    {
        if (!TemSelecionado(out var entrada))
        {
            return;
        }
        // The cast truncates, so "720,9" becomes 720 and the file ends in "-720p.mp4". There is no
        // lower bound here, so "0" is passed on as 0.
        var altura = (int)LerNumero(Altura, 720);
        var saida = CaminhoDeSaida("-" + altura + "p.mp4");
        var resultado = await _editor.RedimensionarAsync(entrada, altura, saida, cancellationToken).ConfigureAwait(true);
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
        Status = resultado.Mensagem;
        Avisar(nameof(Status));
    }

    public async Task ExtrairQuadroAsync(CancellationToken cancellationToken = default)
    {
        if (!TemSelecionado(out var entrada))
        {
            return;
        }
        var segundo = LerNumero(Inicio, 0);
        var saida = CaminhoDeSaida(".jpg");
        // Unlike the other operations, a frame grab does not reload the video list.
        var resultado = await _editor.ExtrairQuadroAsync(entrada, Math.Max(0, segundo), saida, cancellationToken).ConfigureAwait(true);
        Status = resultado.Mensagem;
        Avisar(nameof(Status));
    }

    public void AdicionarParaJuntar()
    {
        if (string.IsNullOrWhiteSpace(Selecionado))
        {
            Status = "Escolha um video da lista para adicionar na juncao.";
            Avisar(nameof(Status));
            return;
        }
        ParaJuntar.Add(Selecionado);
        Status = ParaJuntar.Count + " video(s) na fila da juncao (a ordem e a da lista abaixo).";
        Avisar(nameof(Status));
    }

    public void LimparJuncao()
    {
        ParaJuntar.Clear();
        Status = "Fila da juncao limpa.";
        Avisar(nameof(Status));
    }

    public async Task JuntarAsync(CancellationToken cancellationToken = default)
    {
        if (ParaJuntar.Count == 0)
        {
            Status = "Adicione pelo menos um video na fila da juncao.";
            Avisar(nameof(Status));
            return;
        }
        var saida = CaminhoDeSaida("-junto.mp4");
        // ToList takes a snapshot of the queue for the service call; the queue itself is left as
        // it is after the join.
        var resultado = await _editor.JuntarAsync(ParaJuntar.ToList(), saida, cancellationToken).ConfigureAwait(true);
        await CarregarAsync(cancellationToken).ConfigureAwait(true);
        Status = resultado.Mensagem;
        Avisar(nameof(Status));
    }

    public async Task AbrirPastaDeSaidaAsync(CancellationToken cancellationToken = default)
    {
        // The folder is created first so there is something to open before any output exists; if
        // opening fails, the path is still shown.
        Directory.CreateDirectory(PastaDeSaida);
        var abriu = await MacSistema.AbrirNoFinderAsync(PastaDeSaida, cancellationToken).ConfigureAwait(true);
        Status = abriu ? "Pasta do editor aberta no Finder: " + PastaDeSaida : "Pasta do editor: " + PastaDeSaida;
        Avisar(nameof(Status));
    }

    public void AbrirCaptura()
    {
        AoAbrirCaptura?.Invoke();
    }

    private bool TemSelecionado(out string entrada)
    {
        // An empty selection and a path no longer on disk produce the same message, and entrada is
        // then an empty string.
        entrada = Selecionado ?? string.Empty;
        if (string.IsNullOrWhiteSpace(entrada) || !File.Exists(entrada))
        {
            Status = "Escolha um video da lista (o arquivo precisa existir neste computador).";
            Avisar(nameof(Status));
            return false;
        }
        return true;
    }

    private string CaminhoDeSaida(string sufixo)
    {
        // Nome escolhido pelo operador so sofre limpeza de caracteres de arquivo; o horario evita sobrescrever o que ja foi gerado.
        var nome = string.IsNullOrWhiteSpace(NomeDoArquivo) ? "editado" : new string(NomeDoArquivo.Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        if (string.IsNullOrEmpty(nome))
        {
            nome = "editado";
        }
        Directory.CreateDirectory(PastaDeSaida);
        // The time stamp goes to the second, so two outputs with the same name and suffix made
        // within the same second get the same path.
        return Path.Combine(PastaDeSaida, nome + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + sufixo);
    }

    private static double LerNumero(string texto, double padrao)
    {
        // The comma is swapped for a dot, so "1,5" and "1.5" both give 1.5. "1.000,5" becomes
        // "1.000.5", which fails to parse and returns the default. "NaN" parses, but it fails the
        // >= 0 test and also returns the default.
        if (double.TryParse((texto ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var valor) && valor >= 0)
        {
            return valor;
        }
        return padrao;
    }

    private void Avisar(string nome)
    {
        OnPropertyChanged(nome);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nome = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
