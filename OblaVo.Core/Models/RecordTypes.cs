/*
 * Mutable classes with public get/set properties and no behavior of their own, holding procedures,
 * their images and videos, configuration, print layout rows, name lists and cloud usage. Each
 * class except Empresa has a non-nullable long key, and every other property is nullable, so a
 * missing value reads as null rather than a default. Dates, measurements and several
 * numeric-looking values are stored as strings. Markers such as Deletado and Upload are nullable
 * long rather than bool, so callers compare and parse these values themselves.
 */
namespace OblaVo.Core.Models;

/// <summary>
/// No property is parsed or checked here: Altura, Peso, IMC and Idade are strings, so an empty or
/// malformed value is kept as given and any conversion falls to the reader.
/// </summary>
public sealed class Procedimento {
    public long IdProcedimento { get; set; }
    public string? Data { get; set; }
    public string? Nome { get; set; }
    public string? Altura { get; set; }
    public string? Peso { get; set; }
    public string? Sexo { get; set; }
    public string? Pressao { get; set; }
    public string? DataNascimento { get; set; }
    public string? Local { get; set; }
    public string? CRM { get; set; }
    public string? Tipo { get; set; }
    public string? Obs { get; set; }
    public long? Deletado { get; set; }
    public long? Upload { get; set; }
    public string? Convenio { get; set; }
    public long? TipoStream { get; set; }
    public long? IdProcedimentoCloud { get; set; }
    public string? NomeProcedimento { get; set; }
    public string? RecCode { get; set; }
    public string? DataFinal { get; set; }
    public string? CodOblavo { get; set; }
    public string? CPaciente { get; set; }
    public string? CAtendimento { get; set; }
    public string? IMC { get; set; }
    public string? Email { get; set; }
    public string? Telefone { get; set; }
    public string? Idade { get; set; }
    public string? DataInicioUpload { get; set; }
    public string? DataFimUpload { get; set; }
}

public sealed class ProcedimentoImagem {
    public long IdProcedimentoImagem { get; set; }
    /// <summary>
    /// Nullable, so an image record can be built without a procedure key.
    /// </summary>
    public long? IdProcedimento { get; set; }
    public string? CRM { get; set; }
    public string? Cod { get; set; }
    public long? Deletado { get; set; }
    public long? Upload { get; set; }
    public string? Data { get; set; }
    public long? QVideo { get; set; }
    public long? TipoStream { get; set; }
    public string? Nome { get; set; }
    public long? OrdemImpressao { get; set; }
    public long? Imprimir { get; set; }
    public string? Legenda { get; set; }
}

/// <summary>
/// Has the same nullable key and fields as the image record, minus the print order, print flag and
/// caption.
/// </summary>
public sealed class ProcedimentoVideo {
    public long IdProcedimentoVideo { get; set; }
    public long? IdProcedimento { get; set; }
    public string? CRM { get; set; }
    public string? Cod { get; set; }
    public long? Deletado { get; set; }
    public long? Upload { get; set; }
    public string? Data { get; set; }
    public long? QVideo { get; set; }
    public long? TipoStream { get; set; }
    public string? Nome { get; set; }
}

public sealed class Configuracao {
    public long Id { get; set; }
    public string? Codigo { get; set; }
    public string? IP { get; set; }
    public string? Versao { get; set; }
    public string? TipoGravador { get; set; }
    public string? Video { get; set; }
    public string? ImgTopo { get; set; }
    public string? ImgRodape { get; set; }
    /// <summary>
    /// The four crop values are separate nullable longs, so any one may be set while the others
    /// stay null, and nothing here checks that they form a rectangle.
    /// </summary>
    public long? CropX { get; set; }
    public long? CropY { get; set; }
    public long? CropWidth { get; set; }
    public long? CropHeight { get; set; }
    public string? PastaProcedimentos { get; set; }
    public string? EmailCloud { get; set; }
    public string? UrlPrincipal { get; set; }
    public string? UrlSecundaria { get; set; }
    public string? ParametrosFfmpeg { get; set; }
    public long? UploadAuto { get; set; }
    public long? ExcluirAuto { get; set; }
    public long? TransmitirAoVivo { get; set; }
    public string? ParametrosFfmpegAoVivo { get; set; }
    public long? TelaPorCima { get; set; }
    public string? UrlPrincipalSD { get; set; }
    public string? UrlSecundariaSD { get; set; }
    public string? ParametrosFfmpegSD { get; set; }
    public string? ParametrosFfmpegAoVivoSD { get; set; }
    public long? ReiniciarGravador { get; set; }
}

public sealed class ConfiguracaoImpressao {
    public long IdConfiguracaoImpressao { get; set; }
    public long? Linha { get; set; }
    /// <summary>
    /// C1 through AC3 are six free strings stored for each Linha value.
    /// </summary>
    public string? C1 { get; set; }
    public string? AC1 { get; set; }
    public string? C2 { get; set; }
    public string? AC2 { get; set; }
    public string? C3 { get; set; }
    public string? AC3 { get; set; }
}

public sealed class ListaIp {
    public long IdListaIPs { get; set; }
    public string? Nome { get; set; }
}

public sealed class ProcedimentoNome {
    public long IdProcedimentoNome { get; set; }
    public string? Nome { get; set; }
}

public sealed class Cloud {
    public long Id { get; set; }
    /// <summary>
    /// Total and Usado are strings, not numbers.
    /// </summary>
    public string? Total { get; set; }
    public string? Usado { get; set; }
    public string? Data { get; set; }
    public string? Empresa { get; set; }
}

/// <summary>
/// The only class here with no key property.
/// </summary>
public sealed class Empresa {
    public string? Nome { get; set; }
    public string? Usado { get; set; }
}
