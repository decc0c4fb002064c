using System.Security.Cryptography;
using System.Text;

namespace NorviNor.Desktop.Plataforma;

/// <summary>
/// Guarda a sessão do WhatsApp em repouso cifrada com AES-256-GCM, com a chave no Chaveiro do
/// macOS (<c>security</c>).
///
/// A sessão é uma pasta com vários arquivos pequenos, então ela vira um monte binário único
/// (a quantidade de arquivos e, para cada um, <c>[Int32 tamanho][caminho][Int32 tamanho][dados]</c>)
/// antes de cifrar. A chave AES-256 é gerada na primeira vez se o Chaveiro ainda não tem uma.
///
/// Quando o Chaveiro não está acessível, nada é cifrado e a sessão fica em disco — o cofre é
/// uma proteção a mais, nunca um requisito que pare o WhatsApp de funcionar.
/// </summary>
public sealed class CofreDaSessaoMac
{
    private const string ContaDaChave = "whatsapp-sessao-chave";
    /// <summary>
    /// File layout: these 5 marker bytes, then a 12-byte nonce, a 16-byte tag, and the ciphertext.
    /// RestaurarAsync reads the parts back in exactly this order.
    /// </summary>
    private static readonly byte[] Marca = Encoding.ASCII.GetBytes("HPWX1");

    private readonly string _pastaDaSessao;
    private readonly string _arquivoCifrado;

    public CofreDaSessaoMac(string pastaDoMotor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pastaDoMotor);
        _pastaDaSessao = Path.Combine(pastaDoMotor, "sessao");
        _arquivoCifrado = Path.Combine(pastaDoMotor, "sessao-protegida.bin");
    }

    public string ArquivoCifrado => _arquivoCifrado;

    /// <summary>Existe cofre da sessão neste computador (guardado em algum momento).</summary>
    public bool TemCofre => File.Exists(_arquivoCifrado);

    /// <summary>Há uma sessão de WhatsApp em uso agora (pasta com conteúdo).</summary>
    public bool SessaoEmDisco => Directory.Exists(_pastaDaSessao)
                                 && Directory.EnumerateFiles(_pastaDaSessao, "*", SearchOption.AllDirectories).Any();

    /// <summary>
    /// Cifra a sessão em disco, guarda no cofre e apaga a pasta em claro. Quando não pode,
    /// devolve o motivo e a sessão continua funcionando pela pasta.
    /// </summary>
    public async Task<(bool Sucesso, string Mensagem)> ProtegerAsync(CancellationToken cancellationToken = default)
    {
        if (!SessaoEmDisco)
        {
            return (false, "Nao ha sessao em disco para proteger.");
        }

        var chave = await ObterChaveAsync(cancellationToken).ConfigureAwait(false);
        if (chave is null)
        {
            return (false, "O Chaveiro do macOS nao esta acessivel nesta execucao: "
                + "a sessao continua em disco, neste computador.");
        }

        var (monte, quantidade) = await MontarAsync(cancellationToken).ConfigureAwait(false);

        Directory.CreateDirectory(Path.GetDirectoryName(_arquivoCifrado)!);
        await using (var destino = new FileStream(
                         _arquivoCifrado, FileMode.Create, FileAccess.Write, FileShare.None,
                         bufferSize: 64 * 1024, useAsync: true))
        {
            await destino.WriteAsync(Marca, cancellationToken).ConfigureAwait(false);
            // A fresh random nonce is used on every protect. Reusing a nonce with the same key
            // would break AES-GCM.
            var nonce = RandomNumberGenerator.GetBytes(12);
            await destino.WriteAsync(nonce, cancellationToken).ConfigureAwait(false);
            var etiqueta = new byte[16];
            // GCM ciphertext has the same length as the plaintext. The tag is kept separately.
            var cifrado = new byte[monte.Length];
            using (var aes = new AesGcm(chave, 16))
            {
                aes.Encrypt(nonce, monte, cifrado, etiqueta);
            }

            await destino.WriteAsync(etiqueta, cancellationToken).ConfigureAwait(false);
            await destino.WriteAsync(cifrado, cancellationToken).ConfigureAwait(false);
            await destino.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The plaintext folder is removed only after the encrypted file is written and flushed. If
        // anything throws before this point, the folder stays.
        Directory.Delete(_pastaDaSessao, recursive: true);
        return (true, $"Sessao do WhatsApp protegida ({quantidade} arquivo(s)) no cofre; a chave esta no Chaveiro.");
    }

    /// <summary>Abre o cofre e recoloca a sessão na pasta.</summary>
    public async Task<(bool Sucesso, string Mensagem)> RestaurarAsync(
        CancellationToken cancellationToken = default)
    {
        if (!TemCofre)
        {
            return (false, "Nao existe cofre de sessao neste computador.");
        }

        // A session folder that already has files takes priority, and the vault is not read or
        // overwritten.
        if (SessaoEmDisco)
        {
            return (true, "A sessao ja esta em disco (nao precisou restaurar).");
        }

        var chave = await ObterChaveAsync(cancellationToken).ConfigureAwait(false);
        if (chave is null)
        {
            return (false, "O Chaveiro do macOS nao esta acessivel nesta execucao: "
                + "nao consegui abrir o cofre da sessao.");
        }

        try
        {
            await using var origem = new FileStream(
                _arquivoCifrado, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, useAsync: true);
            var marca = new byte[Marca.Length];
            if (await origem.ReadAsync(marca, cancellationToken).ConfigureAwait(false) != Marca.Length
                || !marca.AsSpan().SequenceEqual(Marca))
            {
                return (false, "O cofre da sessao nao esta no formato esperado.");
            }

            var nonce = new byte[12];
            await origem.ReadExactlyAsync(nonce, cancellationToken).ConfigureAwait(false);
            var etiqueta = new byte[16];
            await origem.ReadExactlyAsync(etiqueta, cancellationToken).ConfigureAwait(false);
            // The ciphertext length is whatever remains after the header. For example, a 1033-byte
            // file holds 1033 − 5 − 12 − 16 = 1000 bytes.
            var cifrado = new byte[origem.Length - Marca.Length - 12L - 16L];
            await origem.ReadExactlyAsync(cifrado, cancellationToken).ConfigureAwait(false);
            var monte = new byte[cifrado.Length];
            using (var aes = new AesGcm(chave, 16))
            {
                // A wrong key or altered bytes fail the tag check and throw
                // CryptographicException. This happens before anything is unpacked, so no files
                // are written in that case.
                aes.Decrypt(nonce, cifrado, etiqueta, monte);
            }

            var quantidade = await DesmontarAsync(monte, cancellationToken).ConfigureAwait(false);
            return (true, $"Sessao do WhatsApp restaurada do cofre ({quantidade} arquivo(s)).");
        }
        catch (CryptographicException)
        {
            return (false, "A chave do cofre nao confere com a sessao guardada.");
        }
        catch (IOException erro)
        {
            return (false, $"Falha ao abrir o cofre da sessao: {erro.Message}");
        }
    }

    /// <summary>Recupera a chave do Chaveiro; se não houver, gera uma nova e tenta gravar.</summary>
    private static async Task<byte[]?> ObterChaveAsync(CancellationToken cancellationToken)
    {
        var existente = await ChaveiroMac.LerAsync(ContaDaChave, cancellationToken).ConfigureAwait(false);
        // The key is kept as base64. If it is missing, is not valid base64, or does not decode to
        // 32 bytes, a new key is generated and replaces it. A vault sealed with the old key then
        // no longer opens.
        if (!string.IsNullOrWhiteSpace(existente))
        {
            try
            {
                var bytes = Convert.FromBase64String(existente.Trim());
                if (bytes.Length == 32)
                {
                    return bytes;
                }
            }
            catch (FormatException)
            {
            }
        }

        var nova = RandomNumberGenerator.GetBytes(32);
        var gravou = await ChaveiroMac.GravarAsync(ContaDaChave, Convert.ToBase64String(nova), cancellationToken)
                         .ConfigureAwait(false);
        // null means the new key could not be saved. Without this, the app would encrypt with a
        // key it can never recover.
        return gravou.Ok ? nova : null;
    }

    /// <summary>Empacota os arquivos da sessão num único monte binário (caminho + tamanho + bytes).</summary>
    private async Task<(byte[] Bytes, int Arquivos)> MontarAsync(CancellationToken cancellationToken)
    {
        var arquivos = Directory
            .EnumerateFiles(_pastaDaSessao, "*", SearchOption.AllDirectories)
            .OrderBy(caminho => caminho, StringComparer.Ordinal)
            .ToList();
        using var memoria = new MemoryStream();
        using (var escritor = new BinaryWriter(memoria, Encoding.UTF8, leaveOpen: true))
        {
            // The file count is written first. DesmontarAsync reads it first and then expects
            // exactly that many length-prefixed path and data pairs.
            escritor.Write(arquivos.Count);
            foreach (var caminho in arquivos)
            {
                // Paths are stored relative, with '/', so the vault does not depend on the
                // absolute location of the folder.
                var relativo = Path.GetRelativePath(_pastaDaSessao, caminho).Replace('\\', '/');
                var bytes = await File.ReadAllBytesAsync(caminho, cancellationToken).ConfigureAwait(false);
                var relativoBytes = Encoding.UTF8.GetBytes(relativo);
                escritor.Write(relativoBytes.Length);
                escritor.Write(relativoBytes);
                escritor.Write(bytes.Length);
                escritor.Write(bytes);
            }

            escritor.Flush();
        }

        return (memoria.ToArray(), arquivos.Count);
    }

    /// <summary>Desempacota o monte binário recolocando cada arquivo na pasta da sessão.</summary>
    private async Task<int> DesmontarAsync(byte[] monte, CancellationToken cancellationToken)
    {
        using var memoria = new MemoryStream(monte);
        using var leitor = new BinaryReader(memoria, Encoding.UTF8, leaveOpen: true);
        var quantidade = leitor.ReadInt32();
        Directory.CreateDirectory(_pastaDaSessao);
        for (var i = 0; i < quantidade; i++)
        {
            var relativoBytes = leitor.ReadBytes(leitor.ReadInt32());
            var relativo = Encoding.UTF8.GetString(relativoBytes);
            var bytes = leitor.ReadBytes(leitor.ReadInt32());
            var destino = Path.GetFullPath(Path.Combine(_pastaDaSessao, relativo));
            // An entry whose resolved path falls outside the session folder is skipped. It is
            // still included in the returned count.
            if (!destino.StartsWith(_pastaDaSessao, StringComparison.Ordinal))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            await File.WriteAllBytesAsync(destino, bytes, cancellationToken).ConfigureAwait(false);
        }

        // This returns the count read from the package header, not the number of files actually
        // written.
        return quantidade;
    }
}
