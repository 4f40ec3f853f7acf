-- Tablas del ERP que leen los reportes (T-SQL). Solo las columnas que usan los reportes.
CREATE TABLE FACVEN (
    FacVenId int NOT NULL PRIMARY KEY,
    FacVenEmp varchar(10) NOT NULL,
    FacVenFec datetime NOT NULL,
    FacVenTipCmp int NOT NULL,
    FacVenMon varchar(10) NULL,
    SucId varchar(10) NULL,
    FacVenCen varchar(10) NULL,
    FacVenDpt varchar(10) NULL,
    FacVenCon varchar(10) NULL,
    FacVenZona varchar(10) NULL,
    VenId varchar(10) NULL,
    CliId varchar(20) NULL,
    FacVenTotImp decimal(18,2) NULL,
    FacVenNoFac varchar(30) NULL,
    FacVenDesMl decimal(18,2) NULL,
    FacVenCanCuo int NULL,
    FacVenAnl int NULL
);

CREATE TABLE FACVENLEVEL1 (
    FacVenId int NOT NULL,
    ProEmp varchar(10) NOT NULL,
    ProId varchar(30) NOT NULL,
    FacVenCan decimal(18,4) NULL,
    FacVenPreVen decimal(18,4) NULL,
    FacVenPreVenME decimal(18,4) NULL,
    FacVenDesLin decimal(18,4) NULL,
    FacVenDesLinME decimal(18,4) NULL,
    FacVenTotLinExe decimal(18,2) NULL,
    FacVenTotLinG05 decimal(18,2) NULL,
    FacVenTotLinG10 decimal(18,2) NULL,
    FacVenIva10Det decimal(18,2) NULL,
    FacVenIva05Det decimal(18,2) NULL
);

CREATE TABLE COBROFAC (
    CobroFacId int NOT NULL,
    CobroFacEmp varchar(10) NULL,
    CobroFacEfe decimal(18,2) NULL,
    CobroFacChq decimal(18,2) NULL,
    CobroFacTarjeta decimal(18,2) NULL,
    CobroFacTransf decimal(18,2) NULL,
    CobroFacNet decimal(18,2) NULL,
    CobroFacEfeMe decimal(18,2) NULL,
    CobroFacChqMe decimal(18,2) NULL,
    CobroFacTarjetaMe decimal(18,2) NULL,
    CobroFacTransfMe decimal(18,2) NULL,
    CobroFacNetMe decimal(18,2) NULL
);

CREATE TABLE FACCOM (
    FacComId int NOT NULL PRIMARY KEY,
    FacComEmp varchar(10) NOT NULL,
    FacComTipCmp int NOT NULL,
    FacComFec datetime NOT NULL,
    SucId varchar(10) NULL,
    FacComCen varchar(10) NULL,
    FacComDpt varchar(10) NULL,
    FacComMon varchar(20) NULL,
    PrvId varchar(20) NULL
);

CREATE TABLE FACCOMLEVEL1 (
    FacComId int NOT NULL,
    ProId varchar(30) NOT NULL,
    FacComCan decimal(18,4) NULL,
    FacComTotLinExe decimal(18,2) NULL,
    FacComTotLinG05 decimal(18,2) NULL,
    FacComTotLinG10 decimal(18,2) NULL,
    FacComIva10Det decimal(18,2) NULL,
    FacComIva05Det decimal(18,2) NULL,
    FacComDesLin decimal(18,2) NULL
);

CREATE TABLE PRODUCTO (
    ProEmp varchar(10) NOT NULL,
    ProId varchar(30) NOT NULL,
    ProDes varchar(100) NULL,
    ProCosPro decimal(18,4) NULL,
    FamId int NULL,
    GruId int NULL,
    MarId int NULL
);

CREATE TABLE FAMILIA (FamEmp varchar(10) NOT NULL, FamId int NOT NULL, FamDsp varchar(60) NULL);
CREATE TABLE GRUPO (GruEmp varchar(10) NOT NULL, GruId int NOT NULL, GruDsp varchar(60) NULL);
CREATE TABLE MARCA (MarEmp varchar(10) NOT NULL, MarId int NOT NULL, MarDsp varchar(60) NULL);

CREATE TABLE CLIENTE (CliEmp varchar(10) NOT NULL, CliId varchar(20) NOT NULL, CliNom varchar(100) NULL, CliRuc varchar(20) NULL);
CREATE TABLE VENDEDOR (VenEmp varchar(10) NOT NULL, VenId varchar(10) NOT NULL, VenNom varchar(100) NULL);
CREATE TABLE PROVEEDOR (PrvEmp varchar(10) NOT NULL, PrvId varchar(20) NOT NULL, PrvNom varchar(100) NULL, PrvRuc varchar(20) NULL);
CREATE TABLE MONEDA (MonEmp varchar(10) NOT NULL, MonId varchar(10) NOT NULL, MonNom varchar(60) NULL);

CREATE TABLE PEDIDO (
    PedId int NOT NULL PRIMARY KEY,
    PedEmp varchar(10) NOT NULL,
    CliEmp varchar(10) NULL,
    CliId varchar(20) NULL,
    SucId varchar(10) NULL,
    PedCen varchar(10) NULL,
    PedMon varchar(10) NULL,
    PedVen varchar(10) NULL,
    PedDep varchar(10) NULL,
    PedFec datetime NOT NULL,
    PedTotImp decimal(18,2) NULL,
    PedTotImpME decimal(18,2) NULL
);

CREATE TABLE PEDIDOLEVEL1 (
    PedId int NOT NULL,
    ProEmp varchar(10) NOT NULL,
    ProId varchar(30) NOT NULL,
    PedDesc varchar(100) NULL,
    PedCan decimal(18,4) NULL,
    PedPreVen decimal(18,4) NULL,
    PedPreVenMe decimal(18,4) NULL,
    PedDescLinML decimal(18,4) NULL,
    PedDescLinMe decimal(18,4) NULL
);

CREATE TABLE dbo.RATFORMULA (
    RatForId int NOT NULL,
    RatForEmp varchar(10) NOT NULL,
    RatFor01 int NULL,
    RatFor02 int NULL,
    RatFor03 int NULL,
    RatForCon varchar(100) NULL,
    RatForFor varchar(200) NULL
);
CREATE TABLE dbo.RATENLACE (RatEnlEmp varchar(10) NOT NULL, RatEnlNroOrd int NOT NULL, CtaId varchar(20) NOT NULL);
CREATE TABLE dbo.CUENTA (CtaEmp varchar(10) NOT NULL, CtaId varchar(20) NOT NULL, CtaNat char(1) NULL);
CREATE TABLE dbo.CUENTAAUX (CtaEmpAux varchar(10) NOT NULL, CtaIdAux varchar(20) NOT NULL, CtaDebAux decimal(18,2) NULL, CtaHabAux decimal(18,2) NULL);

CREATE TABLE CfgEmp (CfgEmpId varchar(10) NOT NULL, CfgAsnCosPro int NULL, CfgImpReg int NULL);
CREATE TABLE stock (
    StkId bigint NOT NULL,
    StkEmp varchar(10) NOT NULL,
    StkProId varchar(30) NOT NULL,
    StkFec date NOT NULL,
    StkHora varchar(8) NULL,
    StkCant decimal(18,4) NULL,
    StkCosCom decimal(18,4) NULL,
    StkOri char(2) NULL
);
