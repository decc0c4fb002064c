/*
 * Turns a procedure record and its report fields into a list of text lines, then writes those
 * lines as a hand-built PDF 1.4 file (text only, or text followed by images that ffmpeg re-encodes
 * to JPEG) or as a minimal DOCX package. MontarLinhas produces the lines that every generator
 * consumes, with AdicionarSecao wrapping each section. PDF objects go into a List<byte[]> where
 * list index plus one is the object number: Reservar, Adicionar, AdicionarFluxo and
 * AdicionarImagem append and return that number, Definir fills reserved slots later, and the
 * writer records each object's byte offset for the xref table.
 */
using System.Globalization;
using System.IO.Compression;
using OblaVo.Core.Models;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Holds no mutable static state; every object list and builder is local to a call, so concurrent
/// calls share nothing but the two readonly encodings.
/// </summary>
public static class LaudoDocumentoMac
{
    /// <summary>
    /// Caminho may be any format ffmpeg can read, since GerarPdfComImagensAsync re-encodes it to
    /// JPEG; a non-blank Legenda is printed in 9 point under the image.
    /// </summary>
    public sealed record ImagemDoLaudo(string Caminho, string Legenda);

    /// <summary>
    /// Encodes page content streams so accented letters become single bytes that the
    /// WinAnsiEncoding font can map.
    /// </summary>
    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;
    /// <summary>
    /// The DOCX XML parts declare encoding="UTF-8", so they are written as UTF-8 without a
    /// byte-order mark.
    /// </summary>
    private static readonly System.Text.Encoding Utf8SemBom = new System.Text.UTF8Encoding(false);
    /// <summary>
    /// Only GerarPdfAsync uses this fixed count: at 15 point leading from y=790, the 45th line's
    /// baseline sits at 790 - 44*15 = 130.
    /// </summary>
    private const int LinhasPorPagina = 45;
    /// <summary>
    /// Wrap width used by AdicionarSecao; the header and signature lines built in MontarLinhas are
    /// never wrapped.
    /// </summary>
    private const int CaracteresPorLinha = 92;

    /// <summary>
    /// Produces the title, a blank line, a patient block only when exame is non-null, each
    /// non-blank section, then the signature block. laudo is dereferenced without a check and must
    /// not be null; blank profissional or registro fall back to the laudo's own fields.
    /// </summary>
    public static List<string> MontarLinhas(string titulo, Procedimento? exame, LaudoMac laudo, string profissional, string registro)
    {
        // A blank title falls back to a fixed heading; otherwise the title is trimmed.
        var linhas = new List<string> { string.IsNullOrWhiteSpace(titulo) ? "OBLAVO - DOCUMENTO DO PROCEDIMENTO" : titulo.Trim(), string.Empty };
        if (exame is not null)
        {
            linhas.Add("Paciente: " + (exame.Nome ?? string.Empty));
            linhas.Add("Data: " + (exame.Data ?? string.Empty) + "    Tipo: " + (exame.Tipo ?? string.Empty));
            linhas.Add("Convênio: " + (exame.Convenio ?? string.Empty) + "    Local: " + (exame.Local ?? string.Empty));
            linhas.Add("Telefone: " + (exame.Telefone ?? string.Empty) + "    Nascimento: " + (exame.DataNascimento ?? string.Empty));
            // Formatted with the invariant culture so the output does not depend on the machine's
            // locale.
            linhas.Add("Exame: " + exame.IdProcedimento.ToString(CultureInfo.InvariantCulture));
        }
        // Sections with blank text are skipped by AdicionarSecao, so only filled sections appear,
        // in this order.
        AdicionarSecao("Indicação", laudo.Indicacao, linhas);
        AdicionarSecao("Técnica", laudo.Tecnica, linhas);
        AdicionarSecao("Achados", laudo.Achados, linhas);
        AdicionarSecao("Conclusão", laudo.Conclusao, linhas);
        AdicionarSecao("Recomendações", laudo.Recomendacoes, linhas);
        AdicionarSecao("Observações", laudo.Observacoes, linhas);
        linhas.Add(string.Empty);
        linhas.Add("_______________________________________");
        linhas.Add(string.IsNullOrWhiteSpace(profissional) ? laudo.ProfissionalNome : profissional);
        linhas.Add("CRM: " + (string.IsNullOrWhiteSpace(registro) ? laudo.ProfissionalCRM : registro));
        // A blank Status prints as "rascunho".
        linhas.Add("Situação do laudo: " + (string.IsNullOrWhiteSpace(laudo.Status) ? "rascunho" : laudo.Status));
        return linhas;
    }

    /// <summary>
    /// Drops every character in Path.GetInvalidFileNameChars, which varies by platform (on macOS,
    /// "Maria/Silva" becomes "MariaSilva"), trims, and keeps at most 60 characters. Null, or
    /// nothing left after filtering, yields "Procedimento".
    /// </summary>
    public static string NomeSeguro(string valor)
    {
        var invalidos = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder();
        foreach (var caractere in valor ?? string.Empty)
            if (Array.IndexOf(invalidos, caractere) < 0) builder.Append(caractere);
        var nome = builder.ToString().Trim();
        return string.IsNullOrWhiteSpace(nome) ? "Procedimento" : nome[..Math.Min(60, nome.Length)];
    }

    /// <summary>
    /// Lays out a fixed 45 lines per A4 page (595x842 points) in 11 point text with 15 point
    /// leading from (50,790), one content stream per page, and overwrites any existing file at
    /// caminho. With zero lines no page is created and /Pages gets /Count 0 and empty /Kids.
    /// </summary>
    public static async Task<string> GerarPdfAsync(IReadOnlyList<string> linhas, string caminho, CancellationToken cancellationToken = default)
    {
        var objetos = new List<byte[]>();
        // Catalog and Pages are reserved first, as objects 1 and 2, so each page can point to its
        // /Parent before that object has content. Both are filled in by Definir after the loop.
        var catalog = Reservar(objetos);
        var paginas = Reservar(objetos);
        // Object 3: a standard Type1 font that is referenced, not embedded.
        var fonte = Adicionar(objetos, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var ids = new List<int>();
        var pendentes = new List<string>();
        // With 100 lines, pages start at indices 0, 45 and 90, holding 45, 45 and 10 lines.
        for (var inicio = 0; inicio < linhas.Count; inicio += LinhasPorPagina)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // BT opens the text object, Tf selects F1 at 11 point, Td moves to (50,790) and TL
            // sets the 15 point leading that each T* advances by.
            var texto = new System.Text.StringBuilder("BT\n/F1 11 Tf\n50 790 Td\n15 TL\n");
            var y = 790d;
            for (var i = inicio; i < Math.Min(inicio + LinhasPorPagina, linhas.Count); i++)
            {
                var linha = linhas[i] ?? string.Empty;
                texto.Append('(').Append(EscapePdf(linha)).Append(") Tj\n");
                // T* is emitted only between lines, so the last line on a page is not followed by
                // a move.
                if (i + 1 < Math.Min(inicio + LinhasPorPagina, linhas.Count)) texto.Append("T*\n");
                y -= 15;
            }
            texto.Append("ET\n");
            // The content stream is added before its page so the page dictionary can cite its
            // number; page k (from 0) gets stream 4+2k and page object 5+2k.
            var conteudo = AdicionarFluxo(objetos, Latin1.GetBytes(texto.ToString()));
            var pagina = "<< /Type /Page /Parent " + paginas + " 0 R /MediaBox [0 0 595 842] " +
                "/Resources << /Font << /F1 " + fonte + " 0 R >> >> /Contents " + conteudo + " 0 R >>";
            ids.Add(Adicionar(objetos, pagina));
            pendentes.Add(pagina);
        }
        Definir(objetos, catalog, "<< /Type /Catalog /Pages " + paginas + " 0 R >>");
        // Kids lists pages in creation order, which is the reading order.
        Definir(objetos, paginas, "<< /Type /Pages /Count " + ids.Count + " /Kids [" + string.Join(' ', ids.ConvertAll(id => id + " 0 R")) + "] >>");
        await using var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None);
        // The second header line holds bytes above 127, the usual signal that the file is binary.
        await arquivo.WriteAsync("%PDF-1.4\n%âãÏÓ\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        // Slot 0 stays unused to match xref entry 0, the free-list head.
        var posicoes = new long[objetos.Count + 1];
        for (var indice = 0; indice < objetos.Count; indice++)
        {
            // The offset is taken before "N 0 obj" so each xref entry points at the object header.
            posicoes[indice + 1] = arquivo.Position;
            await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes((indice + 1) + " 0 obj\n"), cancellationToken).ConfigureAwait(false);
            await arquivo.WriteAsync(objetos[indice], cancellationToken).ConfigureAwait(false);
            await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes("\nendobj\n"), cancellationToken).ConfigureAwait(false);
        }
        var xref = arquivo.Position;
        // Every xref entry must be exactly 20 bytes: "0000000000 65535 f \n" is 10 + 1 + 5 + 1 + 1
        // + 2.
        var xrefTexto = new System.Text.StringBuilder("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
        for (var indice = 1; indice <= objetos.Count; indice++) xrefTexto.Append(posicoes[indice].ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        // /Size counts object 0 as well, hence objetos.Count + 1.
        xrefTexto.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root ").Append(catalog).Append(" 0 R >>\n");
        // startxref gives the byte offset of the "xref" keyword recorded just before the table was
        // built.
        xrefTexto.Append("startxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes(xrefTexto.ToString()), cancellationToken).ConfigureAwait(false);
        return caminho;
    }

    /// <summary>
    /// Converts each image to JPEG in a private temp folder, reads its size, and builds the PDF
    /// from those that pass. Ok is false only when writing throws IOException; cancellation and
    /// other exceptions propagate. The message gives the embedded count and the file names that
    /// were left out.
    /// </summary>
    public static async Task<(bool Ok, string Mensagem, string Caminho)> GerarPdfComImagensAsync(
        IReadOnlyList<string> linhas,
        IReadOnlyList<ImagemDoLaudo> imagens,
        string caminho,
        CancellationToken cancellationToken = default)
    {
        var usaveis = new List<(byte[] Jpeg, int Largura, int Altura, string Legenda)>();
        var recusadas = new List<string>();
        // A GUID in "N" format (32 hex digits) keeps concurrent calls from sharing a folder.
        var pastaTemporaria = Path.Combine(Path.GetTempPath(), "oblavo-laudo-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(pastaTemporaria);
        try
        {
            // When no ffmpeg is found, every image is rejected but the text-only PDF is still
            // produced.
            var ffmpeg = new EditorMacService().LocalizarFfmpeg();
            foreach (var imagem in imagens ?? Array.Empty<ImagemDoLaudo>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null entry, or one without a path, is listed as "(sem caminho)".
                if (imagem is null || string.IsNullOrWhiteSpace(imagem.Caminho) || !File.Exists(imagem.Caminho))
                { recusadas.Add(Path.GetFileName(imagem?.Caminho ?? "(sem caminho)")); continue; }
                if (ffmpeg is null) { recusadas.Add(Path.GetFileName(imagem.Caminho)); continue; }
                // Names follow usaveis.Count (imagem-000.jpg, imagem-001.jpg, ...), so after a
                // failure the next image reuses that name; -y lets ffmpeg overwrite it.
                var destino = Path.Combine(pastaTemporaria, "imagem-" + usaveis.Count.ToString("D3", CultureInfo.InvariantCulture) + ".jpg");
                // -q:v 3 sets ffmpeg's JPEG quality scale, where lower is better; the .jpg
                // extension picks the output format.
                var conversao = await MacSistema.ExecutarAsync(ffmpeg, new[] { "-hide_banner", "-y", "-i", imagem.Caminho, "-q:v", "3", destino }, cancellationToken).ConfigureAwait(false);
                if (!conversao.Ok || !File.Exists(destino)) { recusadas.Add(Path.GetFileName(imagem.Caminho)); continue; }
                var jpeg = await File.ReadAllBytesAsync(destino, cancellationToken).ConfigureAwait(false);
                var (largura, altura) = LerDimensoesJpeg(jpeg);
                // (0,0) from LerDimensoesJpeg means no frame header was found, so the image is
                // rejected.
                if (largura <= 0 || altura <= 0) { recusadas.Add(Path.GetFileName(imagem.Caminho)); continue; }
                usaveis.Add((jpeg, largura, altura, imagem.Legenda ?? string.Empty));
            }
        }
        finally
        {
            // The JPEG bytes are already in memory, so the folder can go before the PDF is
            // written; it is removed even on cancellation, and an IOException here is ignored so
            // cleanup cannot hide the result.
            try { Directory.Delete(pastaTemporaria, recursive: true); } catch (IOException) { }
        }
        try
        {
            // Runs even when no image was usable, giving a PDF with text only.
            await GerarPdfMontadoAsync(linhas, usaveis, caminho, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException excecao)
        {
            return (false, "Falha ao gravar o PDF com imagens: " + excecao.Message, string.Empty);
        }
        var mensagem = "PDF gerado com " + usaveis.Count + " imagem(ns) do exame" +
            (recusadas.Count == 0 ? "." : "; nao entraram: " + string.Join(", ", recusadas) + ".");
        return (true, mensagem, caminho);
    }

    /// <summary>
    /// Unlike GerarPdfAsync, text breaks pages by tracked y position, and images then follow the
    /// text, on the same page while room remains. conteudos and imagensPorPagina grow in step, one
    /// entry per page. Every image object is added before any page object, so the numbers are 1
    /// catalog, 2 pages, 3 font, then the images, then each page's stream and page.
    /// </summary>
    private static async Task GerarPdfMontadoAsync(
        IReadOnlyList<string> linhas,
        IReadOnlyList<(byte[] Jpeg, int Largura, int Altura, string Legenda)> imagens,
        string caminho, CancellationToken cancellationToken)
    {
        var objetos = new List<byte[]>();
        var catalog = Reservar(objetos);
        var paginasId = Reservar(objetos);
        var fonte = Adicionar(objetos, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var paginasIds = new List<int>();
        var conteudos = new List<System.Text.StringBuilder>();
        var imagensPorPagina = new List<List<string>>();
        var imagensPdf = new List<int>();
        var conteudoAtual = new System.Text.StringBuilder();
        var imagensAtuais = new List<string>();
        // Current vertical position in points; it starts at the same 790 as the Td below.
        var y = 790d;

        conteudoAtual.Append("BT\n/F1 11 Tf\n50 790 Td\n15 TL\n");
        var primeiraLinha = true;
        foreach (var linha in linhas ?? Array.Empty<string>())
        {
            if (y < 70)
            {
                conteudoAtual.Append("ET\n");
                conteudos.Add(conteudoAtual);
                imagensPorPagina.Add(imagensAtuais);
                conteudoAtual = new System.Text.StringBuilder("BT\n/F1 11 Tf\n50 790 Td\n15 TL\n");
                imagensAtuais = new List<string>();
                y = 790;
                primeiraLinha = true;
            }
            // primeiraLinha is reset on each new page so T* never precedes a page's first line.
            if (!primeiraLinha) conteudoAtual.Append("T*\n");
            conteudoAtual.Append('(').Append(EscapePdf(linha ?? string.Empty)).Append(") Tj\n");
            primeiraLinha = false;
            y -= 15;
        }
        // Here y is 15 points below the last text baseline, and the first image's top edge is
        // placed there.
        conteudoAtual.Append("ET\n");
        foreach (var imagem in imagens ?? Array.Empty<(byte[] Jpeg, int Largura, int Altura, string Legenda)>())
        {
            // Fits each image into a 495x300 box (595 minus two 50 point margins), enlarging small
            // ones too: 1920x1080 gives scale min(0.2578, 0.2778) = 0.2578, so 495 x 278.44;
            // 100x100 becomes 300x300.
            var escala = Math.Min(495d / imagem.Largura, 300d / imagem.Altura);
            var larguraRenderizada = imagem.Largura * escala;
            var alturaRenderizada = imagem.Altura * escala;
            // The extra 30 points hold the 6 point gap and a caption line below the image.
            var espacoNecessario = alturaRenderizada + 30;
            // An image that would end below 60 goes to a new page, which starts at 780 with no BT
            // header, since images and captions carry their own BT/ET blocks.
            if (y - espacoNecessario < 60)
            {
                conteudos.Add(conteudoAtual);
                imagensPorPagina.Add(imagensAtuais);
                conteudoAtual = new System.Text.StringBuilder();
                imagensAtuais = new List<string>();
                y = 780;
            }

            // Im1, Im2, ... come from the running image count, so a name is unique across the
            // document and each page's /XObject dictionary maps its names to their objects.
            var nome = "Im" + (imagensPdf.Count + 1).ToString(CultureInfo.InvariantCulture);
            var objeto = AdicionarImagem(objetos, imagem.Jpeg, imagem.Largura, imagem.Altura);
            imagensPdf.Add(objeto);
            imagensAtuais.Add(nome);
            var x = 50d;
            // y minus the rendered height is the image's lower edge, which the cm matrix [w 0 0 h
            // x yTopo] needs to stretch the unit-square image to w by h; q and Q keep that matrix
            // from affecting later drawing.
            var yTopo = y - alturaRenderizada;
            conteudoAtual.Append("q\n")
                .Append(larguraRenderizada.ToString("0.##", CultureInfo.InvariantCulture)).Append(" 0 0 ")
                .Append(alturaRenderizada.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                .Append(x.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                .Append(yTopo.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(" cm\n/").Append(nome).Append(" Do\nQ\n");
            // The caption baseline sits 6 points below the image.
            y = yTopo - 6;
            var legenda = string.IsNullOrWhiteSpace(imagem.Legenda) ? string.Empty : imagem.Legenda.Trim();
            if (legenda.Length > 0)
            {
                // Each BT resets the text matrix, so Td here is an absolute position at x=50.
                conteudoAtual.Append("BT\n/F1 9 Tf\n50 ").Append(y.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" Td\n(").Append(EscapePdf(legenda)).Append(") Tj\nET\n");
                y -= 16;
            }
        }
        // The last page is always added, so even with no lines and no images the PDF has one page
        // with an empty text block.
        conteudos.Add(conteudoAtual);
        imagensPorPagina.Add(imagensAtuais);

        // Images were assigned to pages in the same order they entered imagensPdf, so indiceImagem
        // walks that list and pairs each page's names with the next object numbers.
        var indiceImagem = 0;
        for (var paginaIndice = 0; paginaIndice < conteudos.Count; paginaIndice++)
        {
            var imagensDaPagina = imagensPorPagina[paginaIndice];
            // Holds the whole /Resources dictionary: the font always, /XObject only on pages with
            // images.
            var xobjects = new System.Text.StringBuilder("<< /Font << /F1 ").Append(fonte).Append(" 0 R >>");
            if (imagensDaPagina.Count > 0)
            {
                xobjects.Append(" /XObject << ");
                for (var i = 0; i < imagensDaPagina.Count; i++)
                    xobjects.Append('/').Append(imagensDaPagina[i]).Append(' ').Append(imagensPdf[indiceImagem + i]).Append(" 0 R ");
                xobjects.Append(">>");
                indiceImagem += imagensDaPagina.Count;
            }
            xobjects.Append(" >>");
            var conteudo = AdicionarFluxo(objetos, Latin1.GetBytes(conteudos[paginaIndice].ToString()));
            paginasIds.Add(Adicionar(objetos, "<< /Type /Page /Parent " + paginasId + " 0 R /MediaBox [0 0 595 842] " +
                "/Resources " + xobjects + " /Contents " + conteudo + " 0 R >>"));
        }
        Definir(objetos, catalog, "<< /Type /Catalog /Pages " + paginasId + " 0 R >>");
        Definir(objetos, paginasId, "<< /Type /Pages /Count " + paginasIds.Count + " /Kids [" + string.Join(' ', paginasIds.ConvertAll(id => id + " 0 R")) + "] >>");
        await EscreverPdfAsync(objetos, catalog, caminho, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the JPEG as an image XObject with /DCTDecode, so the file bytes are embedded
    /// unchanged; it declares DeviceRGB at 8 bits per component, and /Length is the raw JPEG byte
    /// count.
    /// </summary>
    private static int AdicionarImagem(List<byte[]> objetos, byte[] jpeg, int largura, int altura)
    {
        var cabecalho = new System.Text.StringBuilder()
            .Append("<< /Type /XObject /Subtype /Image /Width ").Append(largura.ToString(CultureInfo.InvariantCulture))
            .Append(" /Height ").Append(altura.ToString(CultureInfo.InvariantCulture))
            .Append(" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length ")
            .Append(jpeg.Length.ToString(CultureInfo.InvariantCulture))
            .Append(" >>\nstream\n");
        var rodape = System.Text.Encoding.ASCII.GetBytes("\nendstream");
        var inicio = System.Text.Encoding.ASCII.GetBytes(cabecalho.ToString());
        // The bytes are concatenated directly because JPEG data is binary and could not pass
        // through Adicionar's ASCII string encoding.
        var completo = new byte[inicio.Length + jpeg.Length + rodape.Length];
        System.Buffer.BlockCopy(inicio, 0, completo, 0, inicio.Length);
        System.Buffer.BlockCopy(jpeg, 0, completo, inicio.Length, jpeg.Length);
        System.Buffer.BlockCopy(rodape, 0, completo, inicio.Length + jpeg.Length, rodape.Length);
        return AdicionarBytes(objetos, completo);
    }

    /// <summary>
    /// Returns Count after the add, which is the new object's 1-based number.
    /// </summary>
    private static int AdicionarBytes(List<byte[]> objetos, byte[] conteudo) { objetos.Add(conteudo); return objetos.Count; }

    // Le largura e altura do quadro JPEG (marcas SOF0..SOF3).
    private static (int Largura, int Altura) LerDimensoesJpeg(byte[] jpeg)
    {
        // Starts at 2 to skip the FF D8 start marker; the loop bound keeps bytes up to posicao+8
        // in range.
        var posicao = 2;
        while (posicao + 9 < jpeg.Length)
        {
            // Bytes that are not 0xFF are skipped one at a time until a marker appears.
            if (jpeg[posicao] != 0xFF) { posicao++; continue; }
            var marca = jpeg[posicao + 1];
            if (marca is 0xC0 or 0xC1 or 0xC2 or 0xC3)
            {
                // A frame header is FF Cx, two length bytes, a precision byte, then big-endian
                // height and width: FF C0 00 11 08 04 38 07 80 gives height 0x0438 = 1080 and
                // width 0x0780 = 1920.
                var altura = (jpeg[posicao + 5] << 8) | jpeg[posicao + 6];
                var largura = (jpeg[posicao + 7] << 8) | jpeg[posicao + 8];
                return (largura, altura);
            }
            // These markers carry no length field, so only the two marker bytes are skipped.
            if (marca is 0x01 or 0xD8 or 0xD9 || marca is >= 0xD0 and <= 0xD7) { posicao += 2; continue; }
            var tamanho = (jpeg[posicao + 2] << 8) | jpeg[posicao + 3];
            // The length includes its own two bytes, so an APP0 of length 16 advances 18; Math.Max
            // keeps a length of 0 or 1 from stalling the loop.
            posicao += 2 + Math.Max(2, tamanho);
        }
        return (0, 0);
    }

    /// <summary>
    /// Writes the objects in list order, so list index plus one always equals the number used in
    /// every "N 0 R" reference, and catalog becomes /Root.
    /// </summary>
    private static async Task EscreverPdfAsync(List<byte[]> objetos, int catalog, string caminho, CancellationToken cancellationToken)
    {
        await using var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None);
        await arquivo.WriteAsync("%PDF-1.4\n%âãÏÓ\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        var posicoes = new long[objetos.Count + 1];
        for (var indice = 0; indice < objetos.Count; indice++)
        {
            posicoes[indice + 1] = arquivo.Position;
            await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes((indice + 1) + " 0 obj\n"), cancellationToken).ConfigureAwait(false);
            await arquivo.WriteAsync(objetos[indice], cancellationToken).ConfigureAwait(false);
            await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes("\nendobj\n"), cancellationToken).ConfigureAwait(false);
        }
        var xref = arquivo.Position;
        var xrefTexto = new System.Text.StringBuilder("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
        for (var indice = 1; indice <= objetos.Count; indice++) xrefTexto.Append(posicoes[indice].ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        xrefTexto.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root ").Append(catalog).Append(" 0 R >>\n");
        xrefTexto.Append("startxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        await arquivo.WriteAsync(System.Text.Encoding.ASCII.GetBytes(xrefTexto.ToString()), cancellationToken).ConfigureAwait(false);
    }

    // DOCX minimo: OpenXML em texto simples; titulo em negrito e demais linhas em paragrafos.
    public static async Task<string> GerarWordAsync(IReadOnlyList<string> linhas, string caminho, CancellationToken cancellationToken = default)
    {
        // The first line becomes a centered bold title at w:sz 30 half-points (15 point) with 240
        // twips (12 point) after; empty lines become empty paragraphs.
        var corpo = new System.Text.StringBuilder();
        for (var indice = 0; indice < linhas.Count; indice++)
        {
            var texto = linhas[indice] ?? string.Empty;
            if (indice == 0)
                corpo.Append("<w:p><w:pPr><w:jc w:val=\"center\"/><w:spacing w:after=\"240\"/></w:pPr>")
                    .Append("<w:r><w:rPr><w:b/><w:sz w:val=\"30\"/></w:rPr><w:t xml:space=\"preserve\">")
                    .Append(EscapeXml(texto)).Append("</w:t></w:r></w:p>");
            else if (texto.Length == 0) corpo.Append("<w:p/>");
            else corpo.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(EscapeXml(texto)).Append("</w:t></w:r></w:p>");
        }
        // 11906x16838 twips is A4 (210x297 mm); margins are 720 twips (0.5 inch) top and bottom
        // and 900 twips (0.625 inch) left and right.
        var document = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            corpo + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"720\" w:right=\"900\" w:bottom=\"720\" w:left=\"900\"/></w:sectPr></w:body></w:document>";
        await using var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None);
        // Declared after arquivo, so it is disposed first and writes the zip central directory
        // while the file stream is still open.
        using var pacote = new ZipArchive(arquivo, ZipArchiveMode.Create);
        // The package has three parts: content types, the root relationship pointing to
        // word/document.xml, and the document itself.
        EscreverTexto(pacote, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        EscreverTexto(pacote, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        EscreverTexto(pacote, "word/document.xml", document);
        // All writing above is synchronous; this await completes at once.
        await Task.CompletedTask.ConfigureAwait(false);
        return caminho;
    }

    private static void EscreverTexto(ZipArchive pacote, string nome, string conteudo)
    {
        // Disposing the writer closes the entry stream, which must happen before the next
        // CreateEntry, since a ZipArchive in Create mode allows only one open entry.
        using var escritor = new StreamWriter(pacote.CreateEntry(nome, CompressionLevel.Optimal).Open(), Utf8SemBom);
        escritor.Write(conteudo);
    }

    /// <summary>
    /// &amp; is replaced first so the ampersands added by the later replacements are not escaped
    /// again; quotes are left alone because the text only ever lands in element content.
    /// </summary>
    private static string EscapeXml(string valor) => valor.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);
    /// <summary>
    /// The backslash is doubled first, then parentheses are escaped so they cannot end the literal
    /// string early: "a(b)" becomes "a\(b\)".
    /// </summary>
    private static string EscapePdf(string valor) => valor.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal);

    /// <summary>
    /// Adds an empty placeholder that Definir must fill before the file is written.
    /// </summary>
    private static int Reservar(List<byte[]> objetos) { objetos.Add(Array.Empty<byte>()); return objetos.Count; }
    /// <summary>
    /// Encodes as ASCII, so it suits dictionaries built from ASCII text only.
    /// </summary>
    private static int Adicionar(List<byte[]> objetos, string conteudo) { objetos.Add(System.Text.Encoding.ASCII.GetBytes(conteudo)); return objetos.Count; }
    private static int AdicionarFluxo(List<byte[]> objetos, byte[] conteudo)
    {
        // /Length counts only the payload, not the newline before endstream: a 120-byte stream
        // gets "<< /Length 120 >>".
        var cabecalho = System.Text.Encoding.ASCII.GetBytes("<< /Length " + conteudo.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
        var rodape = System.Text.Encoding.ASCII.GetBytes("\nendstream");
        var buffer = new byte[cabecalho.Length + conteudo.Length + rodape.Length];
        System.Buffer.BlockCopy(cabecalho, 0, buffer, 0, cabecalho.Length);
        System.Buffer.BlockCopy(conteudo, 0, buffer, cabecalho.Length, conteudo.Length);
        System.Buffer.BlockCopy(rodape, 0, buffer, cabecalho.Length + conteudo.Length, rodape.Length);
        objetos.Add(buffer);
        return objetos.Count;
    }
    /// <summary>
    /// Overwrites the placeholder that Reservar left in slot numero - 1, because object numbers are
    /// 1-based.
    /// </summary>
    private static void Definir(List<byte[]> objetos, int numero, string conteudo) => objetos[numero - 1] = System.Text.Encoding.ASCII.GetBytes(conteudo);

    /// <summary>
    /// Adds a blank line and the uppercased label, then splits the text on CRLF, CR or LF and wraps
    /// each line to at most 92 characters.
    /// </summary>
    private static void AdicionarSecao(string rotulo, string texto, List<string> linhas)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        linhas.Add(string.Empty);
        linhas.Add(rotulo.ToUpperInvariant());
        foreach (var original in texto.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            // Whitespace-only lines stay as blank lines, so paragraph breaks survive.
            if (string.IsNullOrWhiteSpace(original)) { linhas.Add(string.Empty); continue; }
            var restante = original.TrimEnd();
            while (restante.Length > CaracteresPorLinha)
            {
                // The backward search begins at index 92, so a space there gives a 92-character
                // piece; with no usable space (corte <= 0) the word is cut hard at 92. A
                // 100-character line with its last early space at index 80 yields an 80-character
                // line and a 19-character remainder.
                var corte = restante.LastIndexOf(' ', Math.Min(CaracteresPorLinha, restante.Length - 1));
                if (corte <= 0) corte = CaracteresPorLinha;
                linhas.Add(restante[..corte]);
                // TrimStart drops the space at the cut so the next line does not begin with it.
                restante = restante[corte..].TrimStart();
            }
            linhas.Add(restante);
        }
    }
}
