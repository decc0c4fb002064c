using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Resultado de uma tentativa de ativar a licença do Mac.
/// </summary>
/// <param name="Licenca">Estado final da licença.</param>
/// <param name="Mensagem">Texto amigável para exibir ao usuário.</param>
public sealed record AtivacaoMacResultado(LicencaMac Licenca, string Mensagem);

/// <summary>
/// Estado da licença de uso do computador Mac.
/// </summary>
public sealed class LicencaMac
{
    public string Produto { get; set; } = "NorviNor";
    public string Codigo { get; set; } = string.Empty;
    public string AtivadaUtc { get; set; } = string.Empty;
    public string Computador { get; set; } = string.Empty;

    /// <summary>
    /// A license counts as active whenever a code is present; a code read from the file is not
    /// validated again.
    /// </summary>
    public bool Ativa => !string.IsNullOrWhiteSpace(Codigo);

    /// <summary>Descrição curta do estado para tela/relatório.</summary>
    public string Situacao
    {
        get
        {
            if (!Ativa)
            {
                return "Não ativada neste computador";
            }
            return "Ativada em " + AtivadaUtc;
        }
    }
}

/// <summary>
/// Guarda a licença do Mac em arquivo local e valida o código com o dígito
/// verificador do esquema HPXM-AAAA-BBBB-CCCC.
/// </summary>
public sealed class LicencaMacService
{
    private const string Prefixo = "HPXM";

    private readonly string _caminhoArquivo;

    public LicencaMacService()
    {
        string raiz = DadosDoAplicativo.Resolver().RootDirectory;
        // The directory must exist before the license file can be written.
        Directory.CreateDirectory(raiz);
        _caminhoArquivo = Path.Combine(raiz, "licenca-mac.json");
    }

    /// <summary>Lê a licença gravada (falha retorna inativa).</summary>
    public LicencaMac Ler()
    {
        try
        {
            if (!File.Exists(_caminhoArquivo))
            {
                return new LicencaMac();
            }

            string conteudo = File.ReadAllText(_caminhoArquivo, Encoding.UTF8);
            // The JSON literal null deserializes to null, so it falls back to an inactive license.
            return JsonSerializer.Deserialize<LicencaMac>(conteudo) ?? new LicencaMac();
        }
        catch (Exception ex) when (ex is IOException
            or JsonException
            or UnauthorizedAccessException)
        {
            return new LicencaMac();
        }
    }

    /// <summary>
    /// Valida o código e, se válido, grava a licença deste computador
    /// (regrava com a data atual).
    /// </summary>
    public async Task<AtivacaoMacResultado> AtivarAsync(string? codigo, string computador,
        CancellationToken cancellationToken = default)
    {
        // The code is trimmed and uppercased before validation. This lets a lowercase prefix pass
        // the ordinal check, and the uppercase form is the one that is summed and stored.
        string limpo = (codigo ?? string.Empty).Trim().ToUpperInvariant();

        if (!FormatoValido(limpo, out string motivo))
        {
            // An invalid code leaves the file untouched and reports whatever license is already
            // stored.
            return new AtivacaoMacResultado(Ler(), motivo);
        }

        var licenca = new LicencaMac
        {
            Codigo = limpo,
            AtivadaUtc = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
            Computador = computador ?? string.Empty
        };

        try
        {
            string json = JsonSerializer.Serialize(licenca, new JsonSerializerOptions { WriteIndented = true });
            // The file is written as UTF-8 without a BOM and overwritten in full on each
            // activation.
            await File.WriteAllTextAsync(_caminhoArquivo, json, new UTF8Encoding(false), cancellationToken)
                .ConfigureAwait(false);

            return new AtivacaoMacResultado(licenca,
                "Licença do Mac ativada neste computador: " + limpo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write reports an inactive license, even if an earlier file still exists.
            return new AtivacaoMacResultado(new LicencaMac(),
                "Não foi possível gravar a licença: " + ex.Message);
        }
    }

    /// <summary>Valida o formato HPXM-AAAA-BBBB-CCCC incluindo o dígito verificador (soma % 97 == 0).</summary>
    public static bool FormatoValido(string? codigo, out string motivo)
    {
        motivo = string.Empty;
        string[] blocos = (codigo ?? string.Empty).Split('-');
        if (blocos.Length != 4 || !string.Equals(blocos[0], Prefixo, StringComparison.Ordinal))
        {
            motivo = "Código do Mac inválido: use o formato HPXM-AAAA-BBBB-CCCC.";
            return false;
        }

        // So letras e numeros nos tres blocos apos o prefixo.
        var soma = 0;
        var sb = new StringBuilder();
        for (int i = 1; i < blocos.Length; i++)
        {
            if (blocos[i].Length != 4)
            {
                motivo = "Cada bloco do código precisa ter 4 caracteres.";
                return false;
            }
            foreach (char c in blocos[i])
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits, and they count
                // toward the sum at their own code values.
                if (!char.IsLetterOrDigit(c))
                {
                    motivo = "O código só aceita letras e números nos blocos.";
                    return false;
                }
                sb.Append(c);
            }
        }

        // The checksum adds the UTF-16 code values of the 12 block characters. For example,
        // HPXM-AAAA-A990-0000 gives 5×65 + 2×57 + 5×48 = 679 = 7×97, so it passes.
        foreach (char ch in sb.ToString())
        {
            soma += ch;
        }

        if (soma % 97 != 0)
        {
            motivo = "O código do Mac não confere (dígito verificador). Confira se digitou certo.";
            return false;
        }

        return true;
    }
}
