namespace NorviNor.Desktop.Plataforma;

public sealed record ManifestoMac
{
    /// <summary>Versao publicada, por exemplo 1.0.1.</summary>
    public string Versao { get; init; } = string.Empty;

    /// <summary>Endereco direto do instalador .dmg.</summary>
    public string DmgUrl { get; init; } = string.Empty;

    /// <summary>SHA-256 hexadecimal do instalador; quando informado, o download e conferido.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>Tamanho do instalador em bytes (informativo, para o operador decidir).</summary>
    public long TamanhoBytes { get; init; }

    /// <summary>Assinatura publicada junto do manifesto.</summary>
    public string Assinatura { get; init; } = string.Empty;

    /// <summary>
    /// Appended to Resumo on its own line, only when not blank.
    /// </summary>
    public string Notas { get; init; } = string.Empty;

    /// <summary>
    /// Size is divided by 1024 twice and formatted with pt-BR, so 1572864 bytes shows as "1,5 MB".
    /// A zero or negative size shows "tamanho nao informado", and a blank version shows "?".
    /// </summary>
    public string Resumo
        => $"Versao publicada: {(string.IsNullOrWhiteSpace(Versao) ? "?" : Versao)}"
        + $" | {(TamanhoBytes > 0 ? (TamanhoBytes / 1024d / 1024d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB" : "tamanho nao informado")}"
        + (string.IsNullOrWhiteSpace(Notas) ? string.Empty : Environment.NewLine + Notas);
}

/// <summary>
/// Manifesto is nullable, so callers must handle it being absent.
/// </summary>
public sealed record ResultadoDaAtualizacao(bool TemNova, string Mensagem, ManifestoMac? Manifesto);
