using System.Globalization;
using System.Text;

namespace NorviNor.Desktop.Models;

/// <summary>
/// Uma tela da lista lateral da janela principal: nome, descricao, situacao do porte e a chave
/// (o nome sem acentos, em minusculas) usada para escolher a tela pelo codigo e por "--tela".
/// </summary>
public sealed class TelaDoPorte
{
    public TelaDoPorte(string nome, string descricao, string situacao, string detalhe)
    {
        Nome = nome;
        Descricao = descricao;
        Situacao = situacao;
        Detalhe = detalhe;
        Chave = SemAcento(nome).ToLowerInvariant();
    }

    public string Nome { get; }
    public string Descricao { get; }
    public string Situacao { get; }
    public string Detalhe { get; }
    public string Chave { get; }

    public string SituacaoRotulo => Situacao switch
    {
        "nucleo" => "Nucleo reaproveitado",
        "andamento" => "Em andamento",
        "macos" => "Depende de macOS",
        _ => "A fazer"
    };

    /// <summary>Tira os acentos e mantem as letras como vieram: "Início" vira "Inicio".</summary>
    public static string SemAcento(string texto)
    {
        var saida = new StringBuilder(texto.Length);
        foreach (char letra in texto.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark) saida.Append(letra);
        }
        return saida.ToString().Normalize(NormalizationForm.FormC);
    }
}
