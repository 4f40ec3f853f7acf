dibujarReporte('Ranking de compras por proveedor (total)');
