using System.Globalization;
using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

/// <summary>
/// Migração oficial transacional e versionada do banco SQLite.
///
/// A primeira migração congela o esquema legado usado pela estação Windows. A versão 2
/// adiciona somente índices, preservando compatibilidade com registros, DataDir e o
/// executável que funcionavam em produção.
/// </summary>
public static class SchemaMigrator
{
    /// <summary>
    /// Highest schema version this code accepts: a file whose user_version reads 8 makes ApplyAsync
    /// throw before any DDL runs.
    /// </summary>
    public const int CurrentVersion = 7;

    /// <summary>
    /// One step: Sql runs as a single multi-statement command, Version is written to both
    /// SchemaVersion and user_version on commit, and Description goes only into the log row.
    /// </summary>
    private sealed record Migration(int Version, string Description, string Sql);

    /// <summary>
    /// ApplyAsync walks this array in the order shown, so entries must stay in ascending Version. A
    /// new entry must also raise CurrentVersion to match; otherwise it is applied once, stamps
    /// user_version 8, and the next call throws because 8 &gt; 7.
    /// </summary>
    private static readonly IReadOnlyList<Migration> Migrations = new[]
    {
        new Migration(1, "Esquema legado completo", CreateLegacySchema),
        new Migration(2, "Índices operacionais", CreateIndexes),
        new Migration(3, "Auditoria de importações", CreateImportHistory),
        new Migration(4, "Fila persistente e segura de upload", CreateUploadQueue),
        new Migration(5, "Retries persistentes de preparação e exclusão", UpgradeUploadQueueRetries),
        new Migration(6, "Laudo estruturado, modelos e rastreio de material", CreateLaudoSchema),
        new Migration(7, "Equipamentos, limpeza/desinfeccao e prescricao do laudo",
            CreateClinicalAssetsSchema)
    };

    /// <summary>
    /// Every statement uses IF NOT EXISTS. On a database that already holds these tables, this step
    /// only stamps version 1 and leaves the existing tables, whatever columns and rows they have,
    /// untouched.
    /// </summary>
    private const string CreateLegacySchema = """
CREATE TABLE IF NOT EXISTS "Cloud" (
    "Id" INTEGER PRIMARY KEY,
    "Total" TEXT,
    "Usado" TEXT,
    "Data" TEXT,
    "Empresa" TEXT
);

CREATE TABLE IF NOT EXISTS "Configuracao" (
    "Id" INTEGER PRIMARY KEY,
    "Codigo" TEXT,
    "IP" TEXT,
    "Versao" TEXT,
    "TipoGravador" TEXT,
    "Video" TEXT,
    "ImgTopo" TEXT,
    "ImgRodape" TEXT,
    "CropX" INTEGER,
    "CropY" INTEGER,
    "CropWidth" INTEGER,
    "CropHeight" INTEGER,
    "PastaProcedimentos" TEXT,
    "EmailCloud" TEXT,
    "UrlPrincipal" TEXT,
    "UrlSecundaria" TEXT,
    "ParametrosFfmpeg" TEXT,
    "UploadAuto" INTEGER,
    "ExcluirAuto" INTEGER,
    "TransmitirAoVivo" INTEGER,
    "ParametrosFfmpegAoVivo" TEXT,
    "TelaPorCima" INTEGER,
    "UrlPrincipalSD" TEXT,
    "UrlSecundariaSD" TEXT,
    "ParametrosFfmpegSD" TEXT,
    "ParametrosFfmpegAoVivoSD" TEXT,
    "ReiniciarGravador" INTEGER
);

CREATE TABLE IF NOT EXISTS "ConfiguracaoImpressao" (
    "IdConfiguracaoImpressao" INTEGER PRIMARY KEY,
    "Linha" INTEGER,
    "C1" TEXT,
    "AC1" TEXT,
    "C2" TEXT,
    "AC2" TEXT,
    "C3" TEXT,
    "AC3" TEXT
);

CREATE TABLE IF NOT EXISTS "Empresa" (
    "Nome" TEXT,
    "Usado" TEXT
);

CREATE TABLE IF NOT EXISTS "ListaIPs" (
    "IdListaIPs" INTEGER PRIMARY KEY,
    "Nome" TEXT
);

CREATE TABLE IF NOT EXISTS "Procedimento" (
    "IdProcedimento" INTEGER PRIMARY KEY AUTOINCREMENT,
    "Data" TEXT,
    "Nome" TEXT,
    "Altura" TEXT,
    "Peso" TEXT,
    "Sexo" TEXT,
    "Pressao" TEXT,
    "DataNascimento" TEXT,
    "Local" TEXT,
    "CRM" TEXT,
    "Tipo" TEXT,
    "Obs" TEXT,
    "Deletado" INTEGER,
    "Upload" INTEGER,
    "Convenio" TEXT,
    "TipoStream" INTEGER,
    "IdProcedimentoCloud" INTEGER,
    "NomeProcedimento" TEXT,
    "RecCode" TEXT,
    "DataFinal" TEXT,
    "codOblavo" TEXT,
    "cPaciente" TEXT,
    "cAtendimento" TEXT,
    "IMC" TEXT,
    "Email" TEXT,
    "Idade" TEXT,
    "DataInicioUpload" TEXT,
    "DataFimUpload" TEXT
);

CREATE TABLE IF NOT EXISTS "ProcedimentoImagem" (
    "IdProcedimentoImagem" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdProcedimento" INTEGER,
    "CRM" TEXT,
    "Cod" TEXT,
    "Deletado" INTEGER,
    "Upload" INTEGER,
    "Data" TEXT,
    "qVIdeo" INTEGER,
    "TipoStream" INTEGER,
    "Nome" TEXT,
    "OrdemImpressao" INTEGER,
    "Imprimir" INTEGER,
    "Legenda" TEXT
);

CREATE TABLE IF NOT EXISTS "ProcedimentoNome" (
    "IdProcedimentoNome" INTEGER PRIMARY KEY,
    "Nome" TEXT
);

CREATE TABLE IF NOT EXISTS "ProcedimentoVideo" (
    "IdProcedimentoVideo" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdProcedimento" INTEGER,
    "CRM" TEXT,
    "Cod" TEXT,
    "Deletado" INTEGER,
    "Upload" INTEGER,
    "Data" TEXT,
    "qVIdeo" INTEGER,
    "TipoStream" INTEGER,
    "Nome" TEXT
);
""";

    /// <summary>
    /// NOCASE on Nome and CRM lets case-insensitive comparisons on those columns use the index. The
    /// (IdProcedimento, Deletado) pairs serve lookups of one procedure's images or videos filtered
    /// by the deletion flag.
    /// </summary>
    private const string CreateIndexes = """
CREATE INDEX IF NOT EXISTS "IX_Procedimento_Data" ON "Procedimento" ("Data");
CREATE INDEX IF NOT EXISTS "IX_Procedimento_Nome" ON "Procedimento" ("Nome" COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS "IX_Procedimento_CRM" ON "Procedimento" ("CRM" COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS "IX_Procedimento_Deletado" ON "Procedimento" ("Deletado");
CREATE INDEX IF NOT EXISTS "IX_Procedimento_Upload" ON "Procedimento" ("Upload");
CREATE INDEX IF NOT EXISTS "IX_ProcedimentoImagem_Procedimento" ON "ProcedimentoImagem" ("IdProcedimento", "Deletado");
CREATE INDEX IF NOT EXISTS "IX_ProcedimentoImagem_Upload" ON "ProcedimentoImagem" ("Upload");
CREATE INDEX IF NOT EXISTS "IX_ProcedimentoVideo_Procedimento" ON "ProcedimentoVideo" ("IdProcedimento", "Deletado");
CREATE INDEX IF NOT EXISTS "IX_ProcedimentoVideo_Upload" ON "ProcedimentoVideo" ("Upload");
""";

    /// <summary>
    /// Each row records one import: source hashes before and after, backup path and hash, start and
    /// end times, status, report and error. The (BackupSha256, Status) index serves lookups by
    /// backup hash and status.
    /// </summary>
    private const string CreateImportHistory = """
CREATE TABLE IF NOT EXISTS "LegacyImportHistory" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "SourcePath" TEXT NOT NULL,
    "SourceSha256Before" TEXT,
    "SourceSha256After" TEXT,
    "BackupPath" TEXT,
    "BackupSha256" TEXT,
    "StartedUtc" TEXT NOT NULL,
    "CompletedUtc" TEXT,
    "Status" TEXT NOT NULL,
    "ReportPath" TEXT,
    "ReportJson" TEXT,
    "Error" TEXT
);
CREATE INDEX IF NOT EXISTS "IX_LegacyImportHistory_BackupSha256"
    ON "LegacyImportHistory" ("BackupSha256", "Status");
""";

    /// <summary>
    /// UX_Laudo_Procedimento allows at most one Laudo per procedure, so a second insert for the
    /// same IdProcedimento fails, and new rows start as 'rascunho' at Versao 1. LaudoModelo names
    /// are unique per Tipo, and each LaudoCorrecaoVoz "De" text may appear only once.
    /// </summary>
    private const string CreateLaudoSchema = """
CREATE TABLE IF NOT EXISTS "Laudo" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdProcedimento" INTEGER NOT NULL,
    "Status" TEXT NOT NULL DEFAULT 'rascunho',
    "Titulo" TEXT,
    "Indicacao" TEXT,
    "Tecnica" TEXT,
    "Achados" TEXT,
    "Conclusao" TEXT,
    "Recomendacoes" TEXT,
    "Observacoes" TEXT,
    "ProfissionalNome" TEXT,
    "ProfissionalCRM" TEXT,
    "IdModelo" INTEGER,
    "Versao" INTEGER NOT NULL DEFAULT 1,
    "CriadoUtc" TEXT NOT NULL,
    "AtualizadoUtc" TEXT,
    "FinalizadoUtc" TEXT,
    "EntregueUtc" TEXT,
    "VisualizadoUtc" TEXT,
    "PdfArquivo" TEXT,
    "EnviadoNuvemUtc" TEXT,
    "IdRemoto" INTEGER
);
CREATE UNIQUE INDEX IF NOT EXISTS "UX_Laudo_Procedimento" ON "Laudo" ("IdProcedimento");
CREATE INDEX IF NOT EXISTS "IX_Laudo_Status" ON "Laudo" ("Status", "AtualizadoUtc");

CREATE TABLE IF NOT EXISTS "LaudoModelo" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "Nome" TEXT NOT NULL,
    "Tipo" TEXT NOT NULL DEFAULT 'M',
    "Categoria" TEXT,
    "TipoExame" TEXT,
    "Secao" TEXT,
    "Conteudo" TEXT,
    "Indicacao" TEXT,
    "Tecnica" TEXT,
    "Achados" TEXT,
    "Conclusao" TEXT,
    "Recomendacoes" TEXT,
    "Ativo" INTEGER NOT NULL DEFAULT 1,
    "Uso" INTEGER NOT NULL DEFAULT 0,
    "Semente" TEXT,
    "CriadoUtc" TEXT NOT NULL,
    "AtualizadoUtc" TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS "UX_LaudoModelo_NomeTipo" ON "LaudoModelo" ("Nome", "Tipo");
CREATE INDEX IF NOT EXISTS "IX_LaudoModelo_Busca" ON "LaudoModelo" ("Tipo", "Ativo", "Categoria");

CREATE TABLE IF NOT EXISTS "LaudoRastreio" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdLaudo" INTEGER NOT NULL,
    "Tipo" TEXT NOT NULL,
    "Local" TEXT,
    "Frascos" INTEGER,
    "Status" TEXT NOT NULL DEFAULT 'solicitado',
    "Resultado" TEXT,
    "DataColetaUtc" TEXT,
    "DataEnvioUtc" TEXT,
    "DataResultadoUtc" TEXT,
    "Observacao" TEXT,
    "CriadoUtc" TEXT NOT NULL,
    "AtualizadoUtc" TEXT
);
CREATE INDEX IF NOT EXISTS "IX_LaudoRastreio_Laudo" ON "LaudoRastreio" ("IdLaudo");

CREATE TABLE IF NOT EXISTS "LaudoCorrecaoVoz" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "De" TEXT NOT NULL,
    "Para" TEXT NOT NULL,
    "Ativo" INTEGER NOT NULL DEFAULT 1,
    "Aplicado" INTEGER NOT NULL DEFAULT 0,
    "CriadoUtc" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "UX_LaudoCorrecaoVoz_De" ON "LaudoCorrecaoVoz" ("De");
""";

    /// <summary>
    /// The CHECKs encode the item state rules, and any write that breaks one fails in the database.
    /// State 2 is the only state with all three lease columns set. Any state but 0 needs size and
    /// hash. State 4 needs a remote id, remote size and hash equal to the local ones, and
    /// ConfirmedUtc. DeletionState 2 needs DeletedUtc. UNIQUE (JobId, CanonicalPathKey) keeps each
    /// file once per job, and 64 characters matches the hex form of a SHA-256 digest.
    /// </summary>
    private const string CreateUploadQueue = """
CREATE TABLE IF NOT EXISTS "UploadQueueJob" (
    "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    "IdempotencyKey" TEXT NOT NULL UNIQUE,
    "ProcedureId" INTEGER,
    "State" INTEGER NOT NULL DEFAULT 0 CHECK ("State" BETWEEN 0 AND 6),
    "CreatedUtc" TEXT NOT NULL,
    "UpdatedUtc" TEXT NOT NULL,
    "CompletedUtc" TEXT,
    "LastError" TEXT,
    FOREIGN KEY ("ProcedureId") REFERENCES "Procedimento" ("IdProcedimento") ON DELETE RESTRICT
);

CREATE TABLE IF NOT EXISTS "UploadQueueItem" (
    "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    "JobId" INTEGER NOT NULL,
    "ProcedureId" INTEGER,
    "MediaKind" INTEGER NOT NULL CHECK ("MediaKind" IN (1, 2, 3, 99)),
    "MediaRecordId" INTEGER,
    "LocalPath" TEXT NOT NULL,
    "CanonicalPathKey" TEXT NOT NULL,
    "FileSizeBytes" INTEGER CHECK ("FileSizeBytes" >= 0),
    "ContentSha256" TEXT CHECK ("ContentSha256" IS NULL OR length("ContentSha256") = 64),
    "State" INTEGER NOT NULL DEFAULT 0 CHECK ("State" BETWEEN 0 AND 5),
    "AttemptCount" INTEGER NOT NULL DEFAULT 0 CHECK ("AttemptCount" >= 0),
    "NextAttemptUtc" TEXT,
    "LeaseToken" TEXT,
    "LeaseOwner" TEXT,
    "LeaseExpiresUtc" TEXT,
    "LastAttemptUtc" TEXT,
    "LastError" TEXT,
    "RemoteObjectId" TEXT,
    "RemoteSizeBytes" INTEGER,
    "RemoteSha256" TEXT,
    "RemoteETag" TEXT,
    "RemoteReceipt" TEXT,
    "ConfirmedUtc" TEXT,
    "DeleteAfterConfirmation" INTEGER NOT NULL DEFAULT 0 CHECK ("DeleteAfterConfirmation" IN (0, 1)),
    "DeletionState" INTEGER NOT NULL DEFAULT 0 CHECK ("DeletionState" BETWEEN 0 AND 3),
    "DeletionAttemptCount" INTEGER NOT NULL DEFAULT 0 CHECK ("DeletionAttemptCount" >= 0),
    "LastDeletionAttemptUtc" TEXT,
    "DeletedUtc" TEXT,
    "DeletionError" TEXT,
    "CreatedUtc" TEXT NOT NULL,
    "UpdatedUtc" TEXT NOT NULL,
    FOREIGN KEY ("JobId") REFERENCES "UploadQueueJob" ("Id") ON DELETE RESTRICT,
    FOREIGN KEY ("ProcedureId") REFERENCES "Procedimento" ("IdProcedimento") ON DELETE RESTRICT,
    UNIQUE ("JobId", "CanonicalPathKey"),
    CHECK (
        ("State" = 2 AND "LeaseToken" IS NOT NULL AND "LeaseOwner" IS NOT NULL AND "LeaseExpiresUtc" IS NOT NULL)
        OR
        ("State" <> 2 AND "LeaseToken" IS NULL AND "LeaseOwner" IS NULL AND "LeaseExpiresUtc" IS NULL)
    ),
    CHECK ("State" = 0 OR ("FileSizeBytes" IS NOT NULL AND "ContentSha256" IS NOT NULL)),
    CHECK ("State" <> 4 OR (
        "RemoteObjectId" IS NOT NULL AND
        "RemoteSizeBytes" = "FileSizeBytes" AND
        "RemoteSha256" = "ContentSha256" AND
        "ConfirmedUtc" IS NOT NULL
    )),
    CHECK ("DeletionState" <> 2 OR "DeletedUtc" IS NOT NULL)
);

CREATE INDEX IF NOT EXISTS "IX_UploadQueueJob_ProcedureId"
    ON "UploadQueueJob" ("ProcedureId", "State");
CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_Eligible"
    ON "UploadQueueItem" ("State", "NextAttemptUtc", "CreatedUtc", "Id");
CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_LeaseExpiry"
    ON "UploadQueueItem" ("State", "LeaseExpiresUtc");
CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_ProcedureId"
    ON "UploadQueueItem" ("ProcedureId", "State");
CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_Deletion"
    ON "UploadQueueItem" ("DeletionState", "ConfirmedUtc");
""";

    /// <summary>
    /// Reconstrói a tabela de itens da fila com as colunas de próxima tentativa de preparação
    /// e de exclusão, preservando ids e histórico dentro da transação da migração.
    /// </summary>
    private const string UpgradeUploadQueueRetries = """
ALTER TABLE "UploadQueueItem" RENAME TO "UploadQueueItem_V4";

CREATE TABLE "UploadQueueItem" (
    "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    "JobId" INTEGER NOT NULL,
    "ProcedureId" INTEGER,
    "MediaKind" INTEGER NOT NULL CHECK ("MediaKind" IN (1, 2, 3, 99)),
    "MediaRecordId" INTEGER,
    "LocalPath" TEXT NOT NULL,
    "CanonicalPathKey" TEXT NOT NULL,
    "FileSizeBytes" INTEGER CHECK ("FileSizeBytes" >= 0),
    "ContentSha256" TEXT CHECK ("ContentSha256" IS NULL OR length("ContentSha256") = 64),
    "PreparationAttemptCount" INTEGER NOT NULL DEFAULT 0 CHECK ("PreparationAttemptCount" >= 0),
    "NextPreparationAttemptUtc" TEXT,
    "PreparationError" TEXT,
    "State" INTEGER NOT NULL DEFAULT 0 CHECK ("State" BETWEEN 0 AND 5),
    "AttemptCount" INTEGER NOT NULL DEFAULT 0 CHECK ("AttemptCount" >= 0),
    "NextAttemptUtc" TEXT,
    "LeaseToken" TEXT,
    "LeaseOwner" TEXT,
    "LeaseExpiresUtc" TEXT,
    "LastAttemptUtc" TEXT,
    "LastError" TEXT,
    "RemoteObjectId" TEXT,
    "RemoteSizeBytes" INTEGER,
    "RemoteSha256" TEXT,
    "RemoteETag" TEXT,
    "RemoteReceipt" TEXT,
    "ConfirmedUtc" TEXT,
    "DeleteAfterConfirmation" INTEGER NOT NULL DEFAULT 0 CHECK ("DeleteAfterConfirmation" IN (0, 1)),
    "DeletionState" INTEGER NOT NULL DEFAULT 0 CHECK ("DeletionState" BETWEEN 0 AND 3),
    "DeletionAttemptCount" INTEGER NOT NULL DEFAULT 0 CHECK ("DeletionAttemptCount" >= 0),
    "LastDeletionAttemptUtc" TEXT,
    "NextDeletionAttemptUtc" TEXT,
    "DeletedUtc" TEXT,
    "DeletionError" TEXT,
    "CreatedUtc" TEXT NOT NULL,
    "UpdatedUtc" TEXT NOT NULL,
    FOREIGN KEY ("JobId") REFERENCES "UploadQueueJob" ("Id") ON DELETE RESTRICT,
    FOREIGN KEY ("ProcedureId") REFERENCES "Procedimento" ("IdProcedimento") ON DELETE RESTRICT,
    UNIQUE ("JobId", "CanonicalPathKey"),
    CHECK (
        ("State" = 2 AND "LeaseToken" IS NOT NULL AND "LeaseOwner" IS NOT NULL AND "LeaseExpiresUtc" IS NOT NULL)
        OR
        ("State" <> 2 AND "LeaseToken" IS NULL AND "LeaseOwner" IS NULL AND "LeaseExpiresUtc" IS NULL)
    ),
    CHECK ("State" IN (0, 5) OR ("FileSizeBytes" IS NOT NULL AND "ContentSha256" IS NOT NULL)),
    CHECK ("State" <> 4 OR (
        "RemoteObjectId" IS NOT NULL AND
        "RemoteSizeBytes" = "FileSizeBytes" AND
        "RemoteSha256" = "ContentSha256" AND
        "ConfirmedUtc" IS NOT NULL
    )),
    CHECK ("DeletionState" <> 2 OR "DeletedUtc" IS NOT NULL)
);

INSERT INTO "UploadQueueItem" (
    "Id", "JobId", "ProcedureId", "MediaKind", "MediaRecordId", "LocalPath",
    "CanonicalPathKey", "FileSizeBytes", "ContentSha256",
    "PreparationAttemptCount", "NextPreparationAttemptUtc", "PreparationError",
    "State", "AttemptCount", "NextAttemptUtc", "LeaseToken", "LeaseOwner",
    "LeaseExpiresUtc", "LastAttemptUtc", "LastError", "RemoteObjectId",
    "RemoteSizeBytes", "RemoteSha256", "RemoteETag", "RemoteReceipt", "ConfirmedUtc",
    "DeleteAfterConfirmation", "DeletionState", "DeletionAttemptCount",
    "LastDeletionAttemptUtc", "NextDeletionAttemptUtc", "DeletedUtc", "DeletionError",
    "CreatedUtc", "UpdatedUtc")
SELECT
    "Id", "JobId", "ProcedureId", "MediaKind", "MediaRecordId", "LocalPath",
    "CanonicalPathKey", "FileSizeBytes", "ContentSha256",
    0, NULL, NULL,
    "State", "AttemptCount", "NextAttemptUtc", "LeaseToken", "LeaseOwner",
    "LeaseExpiresUtc", "LastAttemptUtc", "LastError", "RemoteObjectId",
    "RemoteSizeBytes", "RemoteSha256", "RemoteETag", "RemoteReceipt", "ConfirmedUtc",
    "DeleteAfterConfirmation", "DeletionState", "DeletionAttemptCount",
    "LastDeletionAttemptUtc", NULL, "DeletedUtc", "DeletionError",
    "CreatedUtc", "UpdatedUtc"
FROM "UploadQueueItem_V4";

DROP TABLE "UploadQueueItem_V4";

CREATE INDEX "IX_UploadQueueItem_Eligible"
    ON "UploadQueueItem" ("State", "NextAttemptUtc", "CreatedUtc", "Id");
CREATE INDEX "IX_UploadQueueItem_LeaseExpiry"
    ON "UploadQueueItem" ("State", "LeaseExpiresUtc");
CREATE INDEX "IX_UploadQueueItem_ProcedureId"
    ON "UploadQueueItem" ("ProcedureId", "State");
CREATE INDEX "IX_UploadQueueItem_Preparation"
    ON "UploadQueueItem" ("State", "NextPreparationAttemptUtc", "CreatedUtc", "Id");
CREATE INDEX "IX_UploadQueueItem_Deletion"
    ON "UploadQueueItem" ("DeletionState", "NextDeletionAttemptUtc", "ConfirmedUtc", "Id");
""";

    /// <summary>
    /// New equipment defaults to active with a 7-day PeriodicidadeDias. Cleaning records point at
    /// Equipamento and optionally at a procedure. Prescription lines hang off Laudo and are indexed
    /// by (IdLaudo, Ordem) for ordered reads. The descending QuandoUtc, Id index serves
    /// newest-first event listing.
    /// </summary>
    private const string CreateClinicalAssetsSchema = """
CREATE TABLE IF NOT EXISTS "Equipamento" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "Nome" TEXT NOT NULL,
    "Tipo" TEXT,
    "Marca" TEXT,
    "Modelo" TEXT,
    "NumeroSerie" TEXT,
    "RegistroAnvisa" TEXT,
    "PeriodicidadeDias" INTEGER NOT NULL DEFAULT 7,
    "Ativo" INTEGER NOT NULL DEFAULT 1,
    "Observacao" TEXT,
    "CriadoUtc" TEXT NOT NULL,
    "AtualizadoUtc" TEXT
);
CREATE INDEX IF NOT EXISTS "IX_Equipamento_Ativo" ON "Equipamento" ("Ativo", "Nome");

CREATE TABLE IF NOT EXISTS "EquipamentoLimpeza" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdEquipamento" INTEGER NOT NULL,
    "IdProcedimento" INTEGER,
    "Tipo" TEXT NOT NULL DEFAULT 'desinfeccao',
    "Produto" TEXT,
    "Lote" TEXT,
    "Operador" TEXT,
    "InicioUtc" TEXT NOT NULL,
    "FimUtc" TEXT,
    "Observacao" TEXT,
    "CriadoUtc" TEXT NOT NULL,
    "Deletado" INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY ("IdEquipamento") REFERENCES "Equipamento" ("Id")
);
CREATE INDEX IF NOT EXISTS "IX_EquipamentoLimpeza_Equipamento"
    ON "EquipamentoLimpeza" ("IdEquipamento", "InicioUtc" DESC);
CREATE INDEX IF NOT EXISTS "IX_EquipamentoLimpeza_Procedimento"
    ON "EquipamentoLimpeza" ("IdProcedimento");

CREATE TABLE IF NOT EXISTS "LaudoPrescricao" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "IdLaudo" INTEGER NOT NULL,
    "Medicamento" TEXT NOT NULL,
    "Dose" TEXT,
    "Posologia" TEXT,
    "Quantidade" TEXT,
    "Orientacao" TEXT,
    "Ordem" INTEGER NOT NULL DEFAULT 0,
    "CriadoUtc" TEXT NOT NULL,
    FOREIGN KEY ("IdLaudo") REFERENCES "Laudo" ("Id")
);
CREATE INDEX IF NOT EXISTS "IX_LaudoPrescricao_Laudo" ON "LaudoPrescricao" ("IdLaudo", "Ordem");

CREATE TABLE IF NOT EXISTS "AuditoriaEvento" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "QuandoUtc" TEXT NOT NULL,
    "Categoria" TEXT NOT NULL,
    "Acao" TEXT NOT NULL,
    "Descricao" TEXT,
    "IdProcedimento" INTEGER,
    "Paciente" TEXT,
    "Usuario" TEXT,
    "Nivel" TEXT NOT NULL DEFAULT 'informativo',
    "CriadoUtc" TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS "IX_AuditoriaEvento_Quando" ON "AuditoriaEvento" ("QuandoUtc" DESC, "Id" DESC);
CREATE INDEX IF NOT EXISTS "IX_AuditoriaEvento_Procedimento" ON "AuditoriaEvento" ("IdProcedimento");
""";

    /// <summary>
    /// Repeats the AuditoriaEvento DDL from migration 7 with IF NOT EXISTS throughout. It runs on
    /// every ApplyAsync and creates the table and its two indexes only where they are absent.
    /// </summary>
    private static async Task EnsureAuditoriaTableAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var comando = connection.CreateCommand();
        comando.CommandText = """
CREATE TABLE IF NOT EXISTS "AuditoriaEvento" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "QuandoUtc" TEXT NOT NULL,
    "Categoria" TEXT NOT NULL,
    "Acao" TEXT NOT NULL,
    "Descricao" TEXT,
    "IdProcedimento" INTEGER,
    "Paciente" TEXT,
    "Usuario" TEXT,
    "Nivel" TEXT NOT NULL DEFAULT 'informativo',
    "CriadoUtc" TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS "IX_AuditoriaEvento_Quando" ON "AuditoriaEvento" ("QuandoUtc" DESC, "Id" DESC);
CREATE INDEX IF NOT EXISTS "IX_AuditoriaEvento_Procedimento" ON "AuditoriaEvento" ("IdProcedimento");
""";
        // Runs without a transaction, so each statement commits on its own.
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Colunas clínicas ampliadas. Idempotente, no mesmo padrão das colunas manuais:
    /// "Favorito" (modelo de laudo), "IdEquipamento"/"LimpezaRegistradaUtc" e os dados de
    /// lixeira (Procedimento).
    /// </summary>
    private static async Task EnsureClinicalColumnsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        (string Tabela, string Coluna, string Definicao)[] colunas =
        [
            ("LaudoModelo", "Favorito", "INTEGER NOT NULL DEFAULT 0"),
            ("Procedimento", "IdEquipamento", "INTEGER"),
            ("Procedimento", "LimpezaRegistradaUtc", "TEXT"),
            ("Procedimento", "DeletadoUtc", "TEXT"),
            ("Procedimento", "ExpiracaoLixeiraUtc", "TEXT"),
            ("Procedimento", "DeletadoPor", "TEXT")
        ];
        // For each (table, column, definition) entry: skip if the table is missing, skip if the
        // column already exists, otherwise add it. Each ALTER commits by itself, so columns added
        // before a failure stay in place.
        foreach (var item in colunas)
        {
            await using var tabela = connection.CreateCommand();
            tabela.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @nome;";
            tabela.Parameters.AddWithValue("@nome", item.Tabela);
            // ApplyAsync calls this only after the migration loop, so the tables normally exist.
            // The check keeps a missing table from raising an error and simply skips its entries.
            if (Convert.ToInt32(await tabela.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture) == 0)
            {
                continue;
            }

            await using var existe = connection.CreateCommand();
            existe.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@tabela) WHERE name = @coluna;";
            existe.Parameters.AddWithValue("@tabela", item.Tabela);
            existe.Parameters.AddWithValue("@coluna", item.Coluna);
            if (Convert.ToInt32(await existe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture) > 0)
            {
                // A column added earlier, for example Procedimento.DeletadoUtc, counts 1 here and
                // is left as is.
                continue;
            }

            await using var alter = connection.CreateCommand();
            // Identifiers cannot be bound as parameters, so the table, column and definition are
            // interpolated from the fixed array above. SQLite accepts NOT NULL here only because a
            // non-null default exists: every current LaudoModelo row reads Favorito = 0.
            alter.CommandText = $"ALTER TABLE \"{item.Tabela}\" ADD COLUMN \"{item.Coluna}\" {item.Definicao};";
            await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The caller owns the connection and must open it first. A failing migration is rolled back
    /// and its exception rethrown. Steps already committed stay, and the next call resumes from the
    /// last committed version.
    /// </summary>
    public static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Any state other than Open throws here, before anything is written.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            throw new InvalidOperationException("A conexão deve estar aberta para aplicar migrações.");
        }

        // The log table must exist before the first migration inserts its row into it.
        await EnsureVersionTableAsync(connection, cancellationToken).ConfigureAwait(false);
        // A brand-new file reads 0, so all seven migrations run; a file at 4 runs only 5, 6 and 7.
        var currentVersion = await ReadCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        if (currentVersion > CurrentVersion)
        {
            throw new InvalidOperationException(
                $"O banco usa o esquema {currentVersion}, superior ao esquema suportado {CurrentVersion}.");
        }

        // Where is lazy, and the lambda captures currentVersion itself, so the update at the end
        // of each pass is seen by the filter. Because versions ascend, each following entry still
        // passes.
        foreach (var migration in Migrations.Where(item => item.Version > currentVersion))
        {
            // One transaction per migration: its script, its log row and the user_version bump
            // commit together or not at all. A failure mid-step leaves the previous version, and
            // the step reruns on the next call.
            await using var transaction = connection.BeginTransaction();
            try
            {
                await using (var command = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite refuses to execute a command on a connection with a
                    // pending transaction unless the command is enlisted in it.
                    command.Transaction = transaction;
                    command.CommandText = migration.Sql;
                    // The whole script runs as one command, statement by statement. For migration
                    // 5, the rename, create, copy, drop and index steps all happen within this
                    // call.
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
INSERT INTO "SchemaVersion" ("Version", "Description", "AppliedUtc")
VALUES (@version, @description, @appliedUtc);
""";
                    // Version is SchemaVersion's primary key, so logging the same version twice
                    // fails and rolls the step back.
                    command.Parameters.AddWithValue("@version", migration.Version);
                    command.Parameters.AddWithValue("@description", migration.Description);
                    // The "O" format of a UTC DateTimeOffset gives an ISO 8601 string ending in
                    // +00:00.
                    command.Parameters.AddWithValue(
                        "@appliedUtc",
                        DateTimeOffset.UtcNow.ToString("O"));
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = $"PRAGMA user_version = {migration.Version};";
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // Keeps the captured variable in step with the committed database for the Where
                // filter.
                currentVersion = migration.Version;
            }
            catch
            {
                // CancellationToken.None keeps a cancellation that aborted the step from also
                // stopping the rollback; throw then rethrows the original exception.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        // Runs on every call, outside a transaction; IF NOT EXISTS makes repeats do nothing.
        // UploadQueueItem exists here because migrations 4 and 5 have run by this point.
        await using (var recentTransferIndex = connection.CreateCommand())
        {
            recentTransferIndex.CommandText = """
CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_CreatedUtc"
    ON "UploadQueueItem" ("CreatedUtc" DESC, "Id" DESC);
""";
            await recentTransferIndex.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // These helpers add columns and a table outside the numbered sequence. Each checks before
        // altering, so repeat calls add nothing and the version number is not touched.
        await EnsurePatientPhoneColumnAsync(connection, cancellationToken).ConfigureAwait(false);
        await EnsureLaudoSignatureColumnsAsync(connection, cancellationToken).ConfigureAwait(false);
        await EnsureClinicalColumnsAsync(connection, cancellationToken).ConfigureAwait(false);
        await EnsureAuditoriaTableAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SchemaVersion is a log of applied steps; the current version is read from user_version, not
    /// from this table.
    /// </summary>
    private static async Task EnsureVersionTableAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS "SchemaVersion" (
    "Version" INTEGER NOT NULL PRIMARY KEY,
    "Description" TEXT NOT NULL,
    "AppliedUtc" TEXT NOT NULL
);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ReadCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Adds Procedimento.Telefone when absent. It returns early if the table does not exist, and
    /// once the column is present, later calls end at the second check.
    /// </summary>
    private static async Task EnsurePatientPhoneColumnAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var table = connection.CreateCommand();
        table.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Procedimento';";
        if (Convert.ToInt32(await table.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) == 0)
        {
            return;
        }

        await using var existe = connection.CreateCommand();
        existe.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('Procedimento') WHERE name = 'Telefone';";
        if (Convert.ToInt32(await existe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
        {
            return;
        }

        await using var alter = connection.CreateCommand();
        // Added as nullable TEXT, so existing rows read NULL.
        alter.CommandText = "ALTER TABLE \"Procedimento\" ADD COLUMN \"Telefone\" TEXT;";
        await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Garante as colunas de assinatura digital do laudo. ALTER TABLE ADD COLUMN é
    /// idempotente apenas com essa checagem; instalações anteriores ganham apenas o que falta,
    /// sem migrar a versão do schema outra vez.
    /// Mesma técnica de <see cref="EnsurePatientPhoneColumnAsync"/>.
    /// </summary>
    private static async Task EnsureLaudoSignatureColumnsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // The scoped block disposes this command before the column loop; without a Laudo table, no
        // column is added.
        await using (var tabela = connection.CreateCommand())
        {
            tabela.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Laudo';";
            if (Convert.ToInt32(await tabela.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) == 0)
            {
                return;
            }
        }

        // Each column is added as nullable TEXT. A database that already has AssinadoUtc but not
        // the other three gets three ALTER statements.
        string[] colunas = ["AssinadoUtc", "AssinaturaTitular", "AssinaturaEmissor", "AssinaturaThumbprint"];
        foreach (var coluna in colunas)
        {
            await using var existe = connection.CreateCommand();
            existe.CommandText =
                "SELECT COUNT(*) FROM pragma_table_info('Laudo') WHERE name = @nome;";
            // The column name is bound for the lookup, but interpolated below because ALTER TABLE
            // needs it as an identifier.
            existe.Parameters.AddWithValue("@nome", coluna);
            if (Convert.ToInt32(await existe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
            {
                continue;
            }

            await using var alter = connection.CreateCommand();
            // The name comes from the fixed array above; existing Laudo rows read NULL in the new
            // column.
            alter.CommandText = $"ALTER TABLE \"Laudo\" ADD COLUMN \"{coluna}\" TEXT;";
            await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
