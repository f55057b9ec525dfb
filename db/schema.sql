-- Esquema de la base de Digitalización Certificada (SQL Server).
-- Las inserciones por posición (cmInsertElement_app) siguen el orden de las columnas.

CREATE TABLE cynovo_ConfigDigit (
    cdCompany varchar(10),
    cdOffice varchar(10),
    cdResol varchar(10),
    cdSize varchar(2),
    cdLanguage varchar(50),
    cdSoftwareCapture varchar(100),
    cdSoftwareManager varchar(100),
    cdSignerId varchar(20),
    cdSignerName varchar(100),
    cdSignerCargo varchar(100),
    cdDirectoryInput varchar(250),
    cdTSA varchar(250),
    cdSignerAC varchar(250),
    cdIdCode numeric(14, 0),
    cdUser varchar(50),
    cdStatus varchar(10),
    cdCancelMotive varchar(100),
    cdWayToKeywords varchar(20),
    cdOrientation varchar(1),
    cdCA_ID varchar(100),
    cdRoot_ID varchar(100),
    cdCRL_URL varchar(250)
);

CREATE TABLE cynovo_ActivityLog (
    alCompany varchar(10),
    alOffice varchar(10),
    alDateTime varchar(17),
    alUser varchar(50),
    alAction varchar(20),
    alName varchar(50),
    alType varchar(70),
    alSizeKB decimal(18, 2)
);

CREATE TABLE cynovo_TrustAudit (
    taDate varchar(14),
    taType varchar(10),
    taMode varchar(1),
    taUser varchar(50),
    taIssuer varchar(25),
    taAvailableUntil varchar(8),
    taIssuerName varchar(50),
    taDescription varchar(50)
);

CREATE TABLE cynovo_MetaDataAudit (
    mdaCompany varchar(10),
    mdaOffice varchar(10),
    mdaDate varchar(14),
    mdaUser varchar(50),
    mdaReason varchar(100),
    mdaAction varchar(50)
);

CREATE TABLE cynovo_SizeTrafficControl (
    stcOffice varchar(10),
    stcTime varchar(6),
    stcTrafficUp decimal(18, 2),
    stcTrafficDown decimal(18, 2),
    stcTrafficView decimal(18, 2),
    stcStored decimal(18, 2),
    stcTrash decimal(18, 2),
    stcExternal decimal(18, 2)
);

CREATE TABLE cynovo_Document (
    docCompany varchar(10),
    docOffice varchar(10),
    docName varchar(100),
    docFileType varchar(50),
    docContainerCode varchar(20)
);

CREATE TABLE secEmpresa (
    idEmpresa int,
    Nombre varchar(100)
);

CREATE TABLE secEmpresaSucursal (
    idEmpresa int,
    idSucursal int,
    Nombre varchar(100)
);

CREATE TABLE secRoles (
    idRoles int,
    Rol varchar(30)
);

CREATE TABLE secRolUsr (
    idRoles int,
    idUser varchar(50)
);

CREATE TABLE secParam (
    idParam int,
    Texto varchar(100)
);
