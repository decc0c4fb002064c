namespace NorviNor.Desktop.Plataforma;

/// <summary>Um evento gravado na auditoria do OblaVo.</summary>
public sealed record EventoDeAuditoria(
    string Quando,
    string Categoria,
    string Acao,
    string Nivel,
    string Paciente,
    string Usuario,
    string Descricao)
{
    public string Linha => $"{Quando}  [{Nivel}]  {Categoria}/{Acao}"
        + (string.IsNullOrWhiteSpace(Paciente) ? string.Empty : "  " + Paciente)
        + (string.IsNullOrWhiteSpace(Usuario) ? string.Empty : $"  ({Usuario})");
}

/// <summary>
/// Uma exclusao de exame que esta na lixeira e pode ser desfeita.
/// </summary>
public sealed record ExameNaLixeira(
    long Id,
    string Paciente,
    string Data,
    string Quando,
    string Por)
{
    public string Linha => $"Exame {Id}  "
        + (string.IsNullOrWhiteSpace(Paciente) ? "(sem paciente)" : Paciente)
        + $"  exame em {(string.IsNullOrWhiteSpace(Data) ? "?" : Data)}"
        + (string.IsNullOrWhiteSpace(Quando) ? string.Empty : $"  excluido em {Quando}")
        + (string.IsNullOrWhiteSpace(Por) ? string.Empty : $" por {Por}");
}
