dibujarReporte('Ranking de compras por producto (total)');
