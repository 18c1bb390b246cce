/*
 * Evsalix Raynet Konektor - vlastní tabulky konektoru (GTabRaynetKonektor_*).
 * Spouští se nad databází Helios (MS SQL Server), např.:
 *   sqlcmd -S <server> -d <HeliosDatabase> -E -b -i sql/RaynetKonektor.sql
 * Založí jen to, co chybí; lze spustit opakovaně.
 */

/* Konfigurace: právě jeden řádek. */
IF OBJECT_ID(N'dbo.GTabRaynetKonektor_Konfigurace', N'U') IS NULL
CREATE TABLE dbo.GTabRaynetKonektor_Konfigurace
(
    ApiUzivatel                             NVARCHAR(255) NOT NULL,
    ApiKlic                                 NVARCHAR(255) NOT NULL,
    ApiNazevInstance                        NVARCHAR(100) NOT NULL,
    VychoziOwnerId                          INT           NULL,

    Organizace_CasovacPlatnyOd              DATETIME      NULL,
    Organizace_CasovacKazdychHod            NUMERIC(9, 2) NOT NULL,
    Organizace_TypSynchronizace             SMALLINT      NOT NULL,
    Organizace_SynchPouzeOdberatele         BIT           NOT NULL,

    KontOs_CasovacPlatnyOd                  DATETIME      NULL,
    KontOs_CasovacKazdychHod                NUMERIC(9, 2) NOT NULL,
    KontOs_TypSynchronizace                 SMALLINT      NOT NULL,

    KmenoveKarty_CasovacPlatnyOd            DATETIME      NULL,
    KmenoveKarty_CasovacKazdychHod          NUMERIC(9, 2) NOT NULL,
    KmenoveKarty_TypSynchronizace           SMALLINT      NOT NULL,
    KmenoveKarty_SynchSkupinyZbozi          BIT           NOT NULL,
    KmenoveKarty_SynchSortiment             BIT           NOT NULL,
    KmenoveKarty_TypMJ                      SMALLINT      NOT NULL,
    KmenoveKarty_SynchLogo                  BIT           NOT NULL,
    KmenoveKarty_DefiniceProductCode        NVARCHAR(1000) NOT NULL, /* e.g. [TabKmenZbozi.SkupZbo, TabKmenZbozi.RegCis] CONCAT(kz.SkupZbo, kz.RegCis) */

    Objednavky_CasovacPlatnyOd              DATETIME      NULL,
    Objednavky_CasovacKazdychHod            NUMERIC(9, 2) NOT NULL,
    Objednavky_TypSynchronizace             SMALLINT      NOT NULL,
    Objednavky_Import_KategorieAktivit      NVARCHAR(3)   NULL,
    Objednavky_Import_IdPredmetuAktivity    INT           NULL,
    Objednavky_Import_Stitek                NVARCHAR(255) NOT NULL,
    Objednavky_Import_PrenasetDokumenty     BIT           NOT NULL,
    Objednavky_SynchronizovanyPrehled       SMALLINT      NOT NULL,
    Objednavky_Export_Stitek                NVARCHAR(255) NOT NULL,
    Objednavky_Export_RozsahSynchronizace   SMALLINT      NOT NULL,
    Objednavky_Export_NastaveniVlastnika    SMALLINT      NOT NULL,
    Objednavky_Export_BusinessCaseTypeId    INT           NULL,
    Objednavky_Export_SalesOrderStatusId    INT           NULL,
    Objednavky_Export_SalesOrderCategoryId  INT           NULL,
    Objednavky_Export_BusinessCasePhaseId   INT           NULL,
    Objednavky_Export_BusinessCaseCategoryId INT          NULL,
    Objednavky_Export_PravdepodVyhryOP      INT           NULL,

    Ceniky_CasovacPlatnyOd                  DATETIME      NULL,
    Ceniky_CasovacKazdychHod                NUMERIC(9, 2) NOT NULL,
    Ceniky_TypSynchronizace                 SMALLINT      NOT NULL,
    Ceniky_SynchPriNejblizsiPrilezitosti    BIT           NOT NULL
)
GO

/* Synchronizační běhy. */
IF OBJECT_ID(N'dbo.GTabRaynetKonektor_SynchronizaceBehy', N'U') IS NULL
CREATE TABLE dbo.GTabRaynetKonektor_SynchronizaceBehy
(
    ID                      INT IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    OznaceniBehu            NVARCHAR(100) NOT NULL,
    DatSpusteni             DATETIME      NOT NULL,
    DatUkonceni             DATETIME      NULL,
    Stav                    INT           NOT NULL, /* 0 Uspesna, 1 Neuspesna, 2 Probiha */
    Smer                    INT           NOT NULL, /* 0 Helios_Raynet, 1 Raynet_Helios */
    Entita                  INT           NOT NULL, /* enum Entita */
    PocetUspesnychPolozek   INT           NULL,
    PocetChybnychPolozek    INT           NULL,
    Zprava                  NVARCHAR(MAX) NULL
)
GO

/* Položky (záznamy) synchronizačního běhu. */
IF OBJECT_ID(N'dbo.GTabRaynetKonektor_SynchronizaceBehyPolozky', N'U') IS NULL
CREATE TABLE dbo.GTabRaynetKonektor_SynchronizaceBehyPolozky
(
    ID                  INT IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    IdSynchronizaceBeh  INT           NOT NULL, /* GTabRaynetKonektor_SynchronizaceBehy.ID */
    IdZaznamu           INT           NULL,
    DatZpracovani       DATETIME      NOT NULL,
    Typ                 NVARCHAR(1)   NOT NULL, /* I, U, D */
    Stav                INT           NOT NULL, /* 0 Uspesna, 1 Neuspesna */
    Zprava              NVARCHAR(MAX) NULL,
    Entita              INT           NOT NULL,
    Smer                INT           NOT NULL,
    LogZmeny            NVARCHAR(MAX) NULL
)
GO

/* Mapování uživatelských atributů Heliosu (TabUzivAtr) na vlastní pole Raynetu. */
IF OBJECT_ID(N'dbo.GTabRaynetKonektor_MapovaniUzivAtributu', N'U') IS NULL
CREATE TABLE dbo.GTabRaynetKonektor_MapovaniUzivAtributu
(
    ID               INT IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    Entita           INT           NOT NULL, /* enum Entita */
    IdUzivAtr        INT           NOT NULL, /* TabUzivAtr.ID */
    SystemovyRaynet  NVARCHAR(255) NOT NULL, /* Raynet custom field name */
    MapovaniPrevodu  NVARCHAR(MAX) NULL      /* jeden převod "HodnotaHelios=HodnotaRaynet" na řádek */
)
GO

/* Jediný řádek konfigurace: vše vypnuto, bez přístupových údajů k API. */
IF NOT EXISTS (SELECT * FROM dbo.GTabRaynetKonektor_Konfigurace)
INSERT dbo.GTabRaynetKonektor_Konfigurace
(
    ApiUzivatel, ApiKlic, ApiNazevInstance, VychoziOwnerId,
    Organizace_CasovacPlatnyOd, Organizace_CasovacKazdychHod, Organizace_TypSynchronizace, Organizace_SynchPouzeOdberatele,
    KontOs_CasovacPlatnyOd, KontOs_CasovacKazdychHod, KontOs_TypSynchronizace,
    KmenoveKarty_CasovacPlatnyOd, KmenoveKarty_CasovacKazdychHod, KmenoveKarty_TypSynchronizace,
    KmenoveKarty_SynchSkupinyZbozi, KmenoveKarty_SynchSortiment, KmenoveKarty_TypMJ, KmenoveKarty_SynchLogo,
    KmenoveKarty_DefiniceProductCode,
    Objednavky_CasovacPlatnyOd, Objednavky_CasovacKazdychHod, Objednavky_TypSynchronizace,
    Objednavky_Import_KategorieAktivit, Objednavky_Import_IdPredmetuAktivity, Objednavky_Import_Stitek,
    Objednavky_Import_PrenasetDokumenty, Objednavky_SynchronizovanyPrehled, Objednavky_Export_Stitek,
    Objednavky_Export_RozsahSynchronizace, Objednavky_Export_NastaveniVlastnika,
    Objednavky_Export_BusinessCaseTypeId, Objednavky_Export_SalesOrderStatusId, Objednavky_Export_SalesOrderCategoryId,
    Objednavky_Export_BusinessCasePhaseId, Objednavky_Export_BusinessCaseCategoryId, Objednavky_Export_PravdepodVyhryOP,
    Ceniky_CasovacPlatnyOd, Ceniky_CasovacKazdychHod, Ceniky_TypSynchronizace, Ceniky_SynchPriNejblizsiPrilezitosti
)
VALUES
(
    N'', N'', N'', NULL,
    NULL, 0, 0, 0,
    NULL, 0, 0,
    NULL, 0, 0,
    0, 0, 0, 0,
    N'',
    NULL, 0, 0,
    NULL, NULL, N'',
    0, 0, N'',
    0, 0,
    NULL, NULL, NULL,
    NULL, NULL, NULL,
    NULL, 0, 0, 0
)
GO
