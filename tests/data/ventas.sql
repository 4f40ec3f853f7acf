-- Datos de prueba (T-SQL). Empresa '1' con enero y febrero de 2024; fuera de rango: diciembre/marzo, tipo 0 y la empresa '2'.
INSERT INTO CLIENTE (CliEmp, CliId, CliNom, CliRuc) VALUES
 ('1', 'C1', 'Cliente Uno', '800-1'), ('1', 'C2', 'Cliente Dos', '800-2'), ('1', 'C3', 'Cliente Tres', '800-3'), ('2', 'C1', 'Cliente Otra', '900-1');
INSERT INTO VENDEDOR (VenEmp, VenId, VenNom) VALUES ('1', 'V1', 'Vendedor Uno'), ('1', 'V2', 'Vendedor Dos'), ('2', 'V1', 'Vendedor Otra');
INSERT INTO PRODUCTO (ProEmp, ProId, ProDes, ProCosPro, FamId, GruId, MarId) VALUES
 ('1', 'P1', 'Producto Uno', 60, 1, 1, 1), ('1', 'P2', 'Producto Dos', 30, 1, 2, 2), ('1', 'P3', 'Producto Tres', 12, 2, 3, 3), ('2', 'P1', 'Producto Otra', 5, 1, 1, 1);
INSERT INTO FAMILIA (FamEmp, FamId, FamDsp) VALUES ('1', 1, 'Bebidas'), ('1', 2, 'Limpieza');
INSERT INTO GRUPO (GruEmp, GruId, GruDsp) VALUES ('1', 1, 'Gaseosas'), ('1', 2, 'Jugos'), ('1', 3, 'Detergentes');
INSERT INTO MARCA (MarEmp, MarId, MarDsp) VALUES ('1', 1, 'Marca A'), ('1', 2, 'Marca B'), ('1', 3, 'Marca C');
INSERT INTO MONEDA (MonEmp, MonId, MonNom) VALUES ('1', 'GS', 'Guaranies'), ('1', 'US', 'Dolares');

-- FacVenTipCmp 1 factura, 3 nota de crédito, 0 anulada; FacVenMon '' moneda local, 'US' extranjera.
INSERT INTO FACVEN (FacVenId, FacVenEmp, FacVenFec, FacVenTipCmp, FacVenMon, SucId, FacVenCen, FacVenDpt, FacVenCon, FacVenZona, VenId, CliId, FacVenTotImp, FacVenNoFac, FacVenDesMl, FacVenCanCuo, FacVenAnl) VALUES
 (1, '1', '2024-01-10 09:30:00', 1, '',   '01', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C1', 1000, '001-0001', 0, 0, 0),
 (2, '1', '2024-01-10 15:00:00', 1, '',   '01', 'C1', 'D1', 'CO', 'Z2', 'V2', 'C2',  300, '001-0002', 0, 0, 0),
 (3, '1', '2024-01-20 00:00:00', 1, '',   '02', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C1',  600, '001-0003', 0, 0, 0),
 (4, '1', '2024-02-05 00:00:00', 3, '',   '01', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C1',  100, '001-0004', 0, 0, 0),
 (5, '1', '2024-02-15 00:00:00', 1, 'US', '01', 'C1', 'D1', 'CO', 'Z2', 'V2', 'C3', 1500, '001-0005', 0, 0, 0),
 (6, '1', '2024-03-05 00:00:00', 1, '',   '01', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C2',  100, '001-0006', 0, 0, 0),
 (7, '2', '2024-01-15 00:00:00', 1, '',   '01', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C1',   10, '002-0001', 0, 0, 0),
 (8, '1', '2024-01-25 00:00:00', 0, '',   '01', 'C1', 'D1', 'CO', 'Z1', 'V1', 'C2',  100, '001-0008', 0, 0, 0),
 (9, '1', '2024-02-20 00:00:00', 1, '',   '01', 'C1', 'D1', 'CR', 'Z2', 'V2', 'C2',  250, '001-0009', 0, 2, 0),
 (10, '1', '2023-12-28 00:00:00', 1, '',  '01', 'C1', 'D1', 'CO', 'Z1', 'V2', 'C3',  400, '001-0010', 0, 0, 0);

INSERT INTO FACVENLEVEL1 (FacVenId, ProEmp, ProId, FacVenCan, FacVenPreVen, FacVenPreVenME, FacVenDesLin, FacVenDesLinME, FacVenTotLinExe, FacVenTotLinG05, FacVenTotLinG10, FacVenIva10Det, FacVenIva05Det) VALUES
 (1, '1', 'P1',  5, 100,   0, 0, 0, 0, 0, 500, 45.45, 0),
 (1, '1', 'P2', 10,  50,   0, 0, 0, 0, 0, 500, 45.45, 0),
 (2, '1', 'P3', 15,  20,   0, 0, 0, 0, 0, 300, 27.27, 0),
 (3, '1', 'P2', 12,  50,   0, 0, 0, 0, 0, 600, 54.55, 0),
 (4, '1', 'P1',  1, 100,   0, 0, 0, 0, 0, 100,  9.09, 0),
 (5, '1', 'P1',  2, 750, 100, 0, 0, 0, 0, 1500, 136.36, 0),
 (6, '1', 'P3',  5,  20,   0, 0, 0, 0, 0, 100,  9.09, 0),
 (7, '2', 'P1',  1,  10,   0, 0, 0, 0, 0,  10,  0.91, 0),
 (8, '1', 'P1',  1, 100,   0, 0, 0, 0, 0, 100,  9.09, 0),
 (9, '1', 'P2',  5,  50,   0, 0, 0, 0, 0, 250, 22.73, 0),
 (10, '1', 'P3', 20, 20,   0, 0, 0, 0, 0, 400, 36.36, 0);

-- La factura 3 se cobró en dos filas; la 9 (crédito) y la nota de crédito 4 no entran en las formas de cobro.
INSERT INTO COBROFAC (CobroFacId, CobroFacEmp, CobroFacEfe, CobroFacChq, CobroFacTarjeta, CobroFacTransf, CobroFacNet) VALUES
 (1, '1', 700, 0, 300, 0, 1000), (2, '1', 300, 0, 0, 0, 300), (3, '1', 400, 0, 0, 0, 400), (3, '1', 0, 200, 0, 0, 200),
 (5, '1', 0, 0, 0, 1500, 1500), (6, '1', 100, 0, 0, 0, 100), (7, '2', 10, 0, 0, 0, 10), (9, '1', 250, 0, 0, 0, 250);
