-- Costo promedio (fn_CostoPromedio): movimientos de stock de P1 en la empresa '1'. FC entra a su costo, FV sale al
-- promedio, TL (transferencia) suma stock sin tocar el costo, NV entra al costo promedio vigente.
INSERT INTO CfgEmp (CfgEmpId, CfgAsnCosPro, CfgImpReg) VALUES ('1', 0, 0), ('3', 1, 6), ('4', 0, 0);
INSERT INTO stock (StkId, StkEmp, StkProId, StkFec, StkHora, StkCant, StkCosCom, StkOri) VALUES
 (1, '1', 'P1', '2024-01-02', '08:00', 10, 50, 'FC'),
 (2, '1', 'P1', '2024-01-08', '09:00', 4, 0, 'FV'),
 (3, '1', 'P1', '2024-01-15', '10:00', 6, 65, 'FC'),
 (4, '1', 'P1', '2024-01-28', '11:00', 5, 90, 'TL'),
 (5, '1', 'P1', '2024-02-10', '12:00', 3, 999, 'NV'),
 (6, '1', 'P1', '2024-02-12', '12:00', 20, 76, 'FC'),
-- Empresa '3' (CfgImpReg 6): un TD como primer movimiento toma su costo; un TD posterior no promedia.
 (7, '3', 'X1', '2024-01-02', '08:00', 10, 40, 'TD'),
 (8, '3', 'X1', '2024-01-05', '08:00', 10, 100, 'TD'),
 (9, '3', 'X1', '2024-01-06', '08:00', 10, 70, 'FC'),
-- Empresa '4' (CfgImpReg 0): el mismo TD posterior sí promedia con su costo.
 (10, '4', 'X1', '2024-01-02', '08:00', 10, 40, 'TD'),
 (11, '4', 'X1', '2024-01-05', '08:00', 10, 100, 'TD');
