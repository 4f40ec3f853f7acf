dibujarReporte('Ranking de compras por producto (cantidad)');
