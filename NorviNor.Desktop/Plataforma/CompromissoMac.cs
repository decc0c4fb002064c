/*
 * An immutable appointment record whose computed properties turn its fields into two display
 * strings. Linha gives the date/time, patient, type and status. Detalhe gives contact, insurance,
 * professional, duration and note. Blank text fields are either skipped or replaced by a fixed
 * placeholder.
 */
using System.Globalization;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Compromisso da agenda: paciente, telefone, tipo, convênio, profissional, data/hora, duração
/// e situação (agendado por padrão).
/// </summary>
public sealed record CompromissoMac
{
    public long Id { get; init; }
    public string Paciente { get; init; } = string.Empty;
    public string Telefone { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public string Convenio { get; init; } = string.Empty;
    public string Profissional { get; init; } = string.Empty;
    public DateTime Quando { get; init; }
    public int DuracaoMinutos { get; init; } = 30;
    public string Status { get; init; } = "agendado";
    public string Observacao { get; init; } = string.Empty;

    /// <summary>
    /// Always formatted with the pt-BR culture and the "dd/MM/yyyy HH:mm" pattern, whatever the
    /// machine's culture is.
    /// </summary>
    public string QuandoTexto => Quando.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// A blank Paciente becomes "(sem paciente)" and a blank Tipo drops the " - " part, so Paciente
    /// "Ana" with an empty Tipo gives the date text, two spaces, "Ana  [agendado]".
    /// </summary>
    public string Linha => $"{QuandoTexto}  {(string.IsNullOrWhiteSpace(Paciente) ? "(sem paciente)" : Paciente)}" +
                           (string.IsNullOrWhiteSpace(Tipo) ? string.Empty : $" - {Tipo}") +
                           $"  [{Status}]";

    /// <summary>
    /// Only Telefone has a placeholder; other blank fields are left out with their separators.
    /// Empty Telefone, Convenio "X" and the default duration give "sem telefone | X | 30 min".
    /// </summary>
    public string Detalhe => $"{(string.IsNullOrWhiteSpace(Telefone) ? "sem telefone" : Telefone)}" +
                             (string.IsNullOrWhiteSpace(Convenio) ? string.Empty : $" | {Convenio}") +
                             (string.IsNullOrWhiteSpace(Profissional) ? string.Empty : $" | {Profissional}") +
                             $" | {DuracaoMinutos.ToString()} min" +
                             (string.IsNullOrWhiteSpace(Observacao) ? string.Empty : $" | {Observacao}");
}
