-- Compras: FacComTipCmp 1 y 2 facturas, 3 nota de crédito; FacComMon '' = Gs. La 104 es en US, la 105 de otra empresa,
-- la 106 fuera de fechas y la 107 con cantidad 0.
INSERT INTO PROVEEDOR (PrvEmp, PrvId, PrvNom, PrvRuc) VALUES ('1', 'PR1', 'Proveedor Uno', '700-1'), ('1', 'PR2', 'Proveedor Dos', '700-2'), ('2', 'PR1', 'Proveedor Otra', '600-1');
INSERT INTO FACCOM (FacComId, FacComEmp, FacComTipCmp, FacComFec, SucId, FacComCen, FacComDpt, FacComMon, PrvId) VALUES
 (101, '1', 1, '2024-01-12 10:00:00', '01', 'C1', 'D1', '',   'PR1'),
 (102, '1', 2, '2024-01-25 00:00:00', '02', 'C1', 'D1', '',   'PR2'),
 (103, '1', 3, '2024-02-10 00:00:00', '01', 'C1', 'D1', '',   'PR1'),
 (104, '1', 1, '2024-02-12 00:00:00', '01', 'C1', 'D1', 'US', 'PR2'),
 (105, '2', 1, '2024-01-12 00:00:00', '01', 'C1', 'D1', '',   'PR1'),
 (106, '1', 1, '2024-03-10 00:00:00', '01', 'C1', 'D1', '',   'PR2'),
 (107, '1', 1, '2024-02-29 16:00:00', '01', 'C1', 'D1', '',   'PR2');
INSERT INTO FACCOMLEVEL1 (FacComId, ProId, FacComCan, FacComTotLinExe, FacComTotLinG05, FacComTotLinG10, FacComIva10Det, FacComIva05Det, FacComDesLin) VALUES
 (101, 'P1', 10,   0, 0,  550, 50, 0,  0),
 (101, 'P2', 20,   0, 0,  660, 60, 0, 10),
 (102, 'P3', 30, 360, 0,    0,  0, 0,  0),
 (103, 'P1',  2,   0, 0,  110, 10, 0,  0),
 (104, 'P1',  5,   0, 0,   55,  5, 0,  0),
 (105, 'P1', 100,  0, 0, 1100, 100, 0, 0),
 (106, 'P2', 50,   0, 0, 1650, 150, 0, 0),
 (107, 'P2',  0,   0, 0,   99,  9, 0,  0);

-- Pedidos: PedMon '' moneda local; el 204 en US; el 205 de otra empresa; el 206 fuera de fechas.
INSERT INTO PEDIDO (PedId, PedEmp, CliEmp, CliId, SucId, PedCen, PedMon, PedVen, PedDep, PedFec, PedTotImp, PedTotImpME) VALUES
 (201, '1', '1', 'C1', '01', 'C1', '',   'V1', 'D1', '2024-01-05 00:00:00', 500, 0),
 (202, '1', '1', 'C2', '01', 'C1', '',   'V2', 'D1', '2024-01-18 17:00:00', 300, 0),
 (203, '1', '1', 'C1', '02', 'C1', '',   'V1', 'D1', '2024-02-29 18:00:00', 200, 0),
 (204, '1', '1', 'C3', '01', 'C1', 'US', 'V2', 'D1', '2024-02-10 00:00:00', 700, 100),
 (205, '2', '2', 'C1', '01', 'C1', '',   'V1', 'D1', '2024-01-10 00:00:00', 999, 0),
 (206, '1', '1', 'C2', '01', 'C1', '',   'V1', 'D1', '2024-03-01 00:00:00', 450, 0);
INSERT INTO PEDIDOLEVEL1 (PedId, ProEmp, ProId, PedDesc, PedCan, PedPreVen, PedPreVenMe, PedDescLinML, PedDescLinMe) VALUES
 (201, '1', 'P1', 'Producto Uno', 3, 100, 0, 0, 0),
 (201, '1', 'P2', 'Producto Dos', 4, 50, 0, 0, 0),
 (202, '1', 'P3', 'Producto Tres', 15, 20, 0, 0, 0),
 (203, '1', 'P2', 'Producto Dos', 4, 50, 0, 0, 0),
 (204, '1', 'P1', 'Producto Uno', 1, 700, 100, 0, 0),
 (205, '2', 'P1', 'Producto Otra', 10, 99.9, 0, 0, 0),
 (206, '1', 'P3', 'Producto Tres', 20, 22.5, 0, 0, 0);

-- Ratios: cuentas de naturaleza D (deudora) y A; RATENLACE agrupa cuentas por número de orden.
INSERT INTO dbo.CUENTA (CtaEmp, CtaId, CtaNat) VALUES
 ('1', 'AC', 'D'), ('1', 'PC', 'A'), ('1', 'INV', 'D'), ('1', 'PT', 'A'), ('1', 'ACT', 'D'), ('2', 'AC', 'D');
INSERT INTO dbo.CUENTAAUX (CtaEmpAux, CtaIdAux, CtaDebAux, CtaHabAux) VALUES
 ('1', 'AC', 1000, 200), ('1', 'AC', 200, 0), ('1', 'PC', 100, 600), ('1', 'INV', 300, 0),
 ('1', 'PT', 0, 800), ('1', 'ACT', 2000, 0), ('2', 'AC', 99999, 0);
INSERT INTO dbo.RATENLACE (RatEnlEmp, RatEnlNroOrd, CtaId) VALUES
 ('1', 1, 'AC'), ('1', 2, 'PC'), ('1', 3, 'INV'), ('1', 4, 'PT'), ('1', 5, 'ACT'), ('1', 6, 'NOEXISTE'), ('2', 1, 'AC');
INSERT INTO dbo.RATFORMULA (RatForId, RatForEmp, RatFor01, RatFor02, RatFor03, RatForCon, RatForFor) VALUES
 (1, '1', 1, 2, NULL, 'Liquidez Corriente', ''),
 (2, '1', 1, 3, 2, 'Prueba Ácida', 'AC - INV / PC'),
 (3, '1', 4, 5, 0, 'Endeudamiento', NULL),
 (4, '1', 6, 2, NULL, 'Rentabilidad', NULL),
 (5, '1', 4, 1, NULL, 'Margen', NULL),
 (1, '2', 1, 1, NULL, 'Liquidez Otra', NULL);
