dibujarReporte('Ranking de compras por proveedor (cantidad)');
