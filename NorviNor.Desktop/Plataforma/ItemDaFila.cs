namespace NorviNor.Desktop.Plataforma;

// Uma linha da fila de envio exibida na tela.
public sealed record ItemDaFila(string Arquivo, string Tamanho, string Situacao, string Tentativas, string Erro)
{
    /// <summary>
    /// Example: "a.pdf  2 MB  [Enviando]  1" gets "  -&gt; timeout" appended only when Erro has
    /// text.
    /// </summary>
    public string Linha => Arquivo + "  " + Tamanho + "  [" + Situacao + "]  " + Tentativas + (string.IsNullOrWhiteSpace(Erro) ? string.Empty : "  -> " + Erro);
}

// Resumo textual da fila e dos envios confirmados na nuvem.
public sealed record ResumoDaNuvem(int NaFila, int Confirmados, int AguardandoExclusao, string Configuracao)
{
    /// <summary>
    /// Configuracao is not part of this text.
    /// </summary>
    public string Texto => "Na fila: " + NaFila + "  |  Confirmados na Contabo: " + Confirmados + "  |  Aguardando exclusao local: " + AguardandoExclusao;
}
