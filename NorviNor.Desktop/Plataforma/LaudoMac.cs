/*
 * Holds one report for a procedure as plain text fields. A new instance has status "rascunho" and
 * empty text, so Vazio() stays true until one of its six body fields gets non-whitespace text.
 */
namespace NorviNor.Desktop.Plataforma;

public sealed class LaudoMac
{
    public long Id { get; set; }
    public long IdProcedimento { get; set; }
    /// <summary>
    /// Title, professional name, CRM and timestamp are not checked by Vazio, so a report with only
    /// these filled still counts as empty.
    /// </summary>
    public string Status { get; set; } = "rascunho";
    public string Titulo { get; set; } = string.Empty;
    public string Indicacao { get; set; } = string.Empty;
    public string Tecnica { get; set; } = string.Empty;
    public string Achados { get; set; } = string.Empty;
    public string Conclusao { get; set; } = string.Empty;
    public string Recomendacoes { get; set; } = string.Empty;
    public string Observacoes { get; set; } = string.Empty;
    public string ProfissionalNome { get; set; } = string.Empty;
    public string ProfissionalCRM { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text exactly as read back from the database; nothing here parses it.
    /// </summary>
    public string AtualizadoUtc { get; set; } = string.Empty;

    /// <summary>Indica se nao ha nada digitado nos campos do laudo.</summary>
    public bool Vazio() =>
        string.IsNullOrWhiteSpace(Indicacao) &&
        string.IsNullOrWhiteSpace(Tecnica) &&
        string.IsNullOrWhiteSpace(Achados) &&
        string.IsNullOrWhiteSpace(Conclusao) &&
        string.IsNullOrWhiteSpace(Recomendacoes) &&
        string.IsNullOrWhiteSpace(Observacoes);
}
