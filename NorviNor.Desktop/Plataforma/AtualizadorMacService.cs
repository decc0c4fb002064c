/*
 * Checks for and downloads Mac updates without installing them. VerificarAsync reads a JSON
 * manifest from the address in the environment variable or from the built-in constant. It compares
 * the manifest's version with the one read from the bundle's Info.plist and returns a
 * ResultadoDaAtualizacao that carries the parsed ManifestoMac. The caller passes that manifest to
 * BaixarAsync, which writes the DMG into the folder given to the constructor, checks its SHA-256
 * and deletes it on mismatch. The returned path then goes to AbrirInstaladorAsync. The expected
 * network, file and format errors come back as a failed result with a message instead of an
 * exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Atualizacao assistida do OblaVo na Mac.
/// Na Mac NAO existe substituicao silenciosa: o app so baixa o instalador, confere o SHA-256
/// e o ABRE; a instalacao fica a cargo do operador.
/// </summary>
public sealed class AtualizadorMacService
{
    /// <summary>Manifesto de atualizacao publicado.</summary>
    public const string EnderecoDoManifesto = "https://updates.example/cloud/updates/oblavo-mac.json";

    /// <summary>Variavel de ambiente que aponta o manifesto para outro endereco (por exemplo, um servidor local).</summary>
    public const string VariavelDoManifesto = "OBLAVO_UPDATE_MANIFEST_URL";

    /// <summary>
    /// One client is shared by every instance and by both the manifest and installer requests, so
    /// the 15-minute timeout applies to the small manifest fetch as well.
    /// </summary>
    private static readonly HttpClient Cliente = new()
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    /// <summary>
    /// The folder is created when needed in BaixarAsync, not by the constructor.
    /// </summary>
    private readonly string _pastaDeDownload;

    public AtualizadorMacService(string pastaDeDownload)
    {
        _pastaDeDownload = pastaDeDownload;
    }

    /// <summary>Versao do pacote em execucao (CFBundleShortVersionString do Info.plist).</summary>
    public static string VersaoInstalada()
    {
        // O binario do app Mac fica em Contents/MacOS/; o Info.plist em Contents/.
        string plist = Path.Combine(AppContext.BaseDirectory, "..", "Info.plist");
        // The plist is scanned as plain text rather than parsed as XML, so the value read is
        // simply the first string element after the key.
        try
        {
            if (File.Exists(plist))
            {
                string texto = File.ReadAllText(plist);
                const string etiqueta = "<key>CFBundleShortVersionString</key>";
                int posicao = texto.IndexOf(etiqueta, StringComparison.Ordinal);
                if (posicao >= 0)
                {
                    // Both searches start at the key. For
                    // "<key>CFBundleShortVersionString</key><string> 1.2.3 </string>", abrir + 8
                    // skips the eight characters of "<string>", and Trim yields "1.2.3".
                    int abrir = texto.IndexOf("<string>", posicao, StringComparison.Ordinal);
                    int fechar = texto.IndexOf("</string>", posicao, StringComparison.Ordinal);
                    // Testing abrir > 0 also rejects -1, the result when no string element follows
                    // the key.
                    if (abrir > 0 && fechar > abrir)
                    {
                        return texto.Substring(abrir + 8, fechar - abrir - 8).Trim();
                    }
                }
            }
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            // Sem ler a versao, segue como desconhecida em vez de derrubar a janela de atualizacao.
        }

        // Comparar turns the non-numeric "desconhecida" into 0, so any manifest version with a
        // nonzero part counts as newer.
        return "desconhecida";
    }

    /// <summary>Le o manifesto publicado e diz se ha versao mais nova do que a instalada.</summary>
    public async Task<ResultadoDaAtualizacao> VerificarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty variable is treated as unset and falls back to the built-in address.
            string endereco = Environment.GetEnvironmentVariable(VariavelDoManifesto) is { Length: > 0 } configurado ? configurado : EnderecoDoManifesto;
            string conteudo = await Cliente.GetStringAsync(endereco, cancellationToken).ConfigureAwait(false);
            var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A manifest whose top level is not a JSON object throws JsonException, which is
            // caught below. A literal null deserializes to a null dictionary.
            var dados = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(conteudo, opcoes);
            if (dados is null)
            {
                return new ResultadoDaAtualizacao(false, "O servidor devolveu um manifesto vazio.", null);
            }

            // Each field takes the first alias present as a JSON string, so "versao" wins over
            // "latestVersion". Absent fields become an empty string or 0.
            var manifesto = new ManifestoMac
            {
                Versao = Ler(dados, "versao", "latestVersion"),
                DmgUrl = Ler(dados, "dmgUrl", "downloadUrl"),
                Sha256 = Ler(dados, "sha256"),
                Assinatura = Ler(dados, "assinatura"),
                Notas = Ler(dados, "notes"),
                TamanhoBytes = LerNumero(dados, "tamanhoBytes")
            };

            string instalada = VersaoInstalada();
            // Only a strictly greater version counts as new. An empty Versao compares as all
            // zeros.
            bool temNova = Comparar(manifesto.Versao, instalada) > 0;
            string mensagem = temNova
                ? $"Existe versao nova: {manifesto.Versao} (instalada: {instalada})."
                : $"Este computador ja esta na versao mais nova ({instalada}).";

            return new ResultadoDaAtualizacao(temNova, mensagem, manifesto);
        }
        catch (Exception erro) when (erro is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            // The manifest is null here, so the caller has nothing to hand to BaixarAsync. Any
            // other exception type propagates.
            return new ResultadoDaAtualizacao(false, "Nao consegui falar com o servidor de atualizacao: " + erro.Message, null);
        }
    }

    /// <summary>
    /// Baixa o instalador e confere o SHA-256 publicado. Nao instala nada: o operador abre o
    /// DMG e conclui a instalacao.
    /// </summary>
    public async Task<(bool Sucesso, string Mensagem, string Caminho)> BaixarAsync(
        ManifestoMac manifesto,
        IProgress<string>? progresso = null,
        CancellationToken cancellationToken = default)
    {
        // Both manifest checks run before any disk or network access.
        if (string.IsNullOrWhiteSpace(manifesto.DmgUrl))
        {
            return (false, "O manifesto nao informa o endereco do instalador.", string.Empty);
        }

        // Sem o SHA-256 publicado nao ha como conferir o instalador, entao nada e baixado.
        if (string.IsNullOrWhiteSpace(manifesto.Sha256))
        {
            return (false, "O manifesto nao informa o SHA-256 do instalador.", string.Empty);
        }

        try
        {
            Directory.CreateDirectory(_pastaDeDownload);
            // Only the URL path is used, so ".../OblaVo-1.0.1.dmg?t=1" gives "OblaVo-1.0.1.dmg". A
            // path ending in "/" gives an empty name and falls back to the version-based name. A
            // relative URL throws UriFormatException, which is caught below.
            string nome = Path.GetFileName(new Uri(manifesto.DmgUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(nome))
            {
                nome = $"NorviNor-{manifesto.Versao}.dmg";
            }

            string destino = Path.Combine(_pastaDeDownload, nome);
            progresso?.Report($"Baixando {nome}...");

            // FileMode.Create overwrites an earlier download with the same name.
            await using (Stream origem = await Cliente.GetStreamAsync(manifesto.DmgUrl, cancellationToken).ConfigureAwait(false))
            await using (var arquivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576, useAsync: true))
            {
                await origem.CopyToAsync(arquivo, 1_048_576, cancellationToken).ConfigureAwait(false);
                // The streams are flushed and closed at the end of this block, before the file's
                // length is read and it is reopened for hashing.
                await arquivo.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            long bytes = new FileInfo(destino).Length;
            // For example, 5,242,880 bytes shows as "5,0" MB with the pt-BR decimal comma.
            progresso?.Report($"Baixado: {(bytes / 1024d / 1024d).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} MB. Conferindo o SHA-256...");

            if (!string.IsNullOrWhiteSpace(manifesto.Sha256))
            {
                await using FileStream leitura = File.OpenRead(destino);
                // The hash is computed over a fresh read of the file on disk, not over the bytes
                // while they were being copied.
                byte[] calculado = await SHA256.HashDataAsync(leitura, cancellationToken).ConfigureAwait(false);
                string aceito = Convert.ToHexString(calculado).ToLowerInvariant();
                // Both sides are lowercase hex and the published value is trimmed, so letter case
                // and surrounding spaces in the manifest do not matter.
                if (!string.Equals(aceito, manifesto.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    // On a mismatch the file is removed and an empty path is returned, so nothing
                    // unverified is handed on to be opened.
                    File.Delete(destino);
                    return (false, "O arquivo baixado NAO confere com o SHA-256 publicado e foi descartado.", string.Empty);
                }
            }

            return (true, $"Instalador baixado e conferido: {destino}", destino);
        }
        catch (Exception erro) when (erro is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException or UriFormatException)
        {
            return (false, "Falha ao baixar o instalador: " + erro.Message, string.Empty);
        }
    }

    /// <summary>
    /// The method only delegates. Opening the DMG and installing are left to the system and the
    /// operator.
    /// </summary>
    public Task<bool> AbrirInstaladorAsync(string caminho, CancellationToken cancellationToken = default)
        => MacSistema.AbrirNoFinderAsync(caminho, cancellationToken);

    private static string Ler(Dictionary<string, JsonElement> dados, params string[] chaves)
    {
        foreach (string chave in chaves)
        {
            // A key whose value is not a JSON string, such as a number, is skipped in favour of
            // the next alias.
            if (dados.TryGetValue(chave, out JsonElement valor) && valor.ValueKind == JsonValueKind.String)
            {
                return valor.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    private static long LerNumero(Dictionary<string, JsonElement> dados, string chave)
    {
        // A missing key, a non-number, a fraction or an out-of-range value all give 0, which
        // Resumo shows as size not reported.
        return dados.TryGetValue(chave, out JsonElement valor)
            && valor.ValueKind == JsonValueKind.Number
            && valor.TryGetInt64(out long numero)
                ? numero
                : 0L;
    }

    /// <summary>Comparacao numerica simples de versao: -1, 0 ou 1.</summary>
    public static int Comparar(string a, string b)
    {
        // Missing parts count as 0, so "1.0" equals "1". "1.10" beats "1.9" because 10 > 9 as
        // integers. A part that does not parse, such as "2-beta", counts as 0.
        string[] x = (a ?? string.Empty).Split('.');
        string[] y = (b ?? string.Empty).Split('.');
        int limite = Math.Max(x.Length, y.Length);
        for (int i = 0; i < limite; i++)
        {
            int xi = i < x.Length && int.TryParse(x[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int xn) ? xn : 0;
            int yi = i < y.Length && int.TryParse(y[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int yn) ? yn : 0;
            if (xi != yi)
            {
                return xi.CompareTo(yi);
            }
        }

        return 0;
    }
}
