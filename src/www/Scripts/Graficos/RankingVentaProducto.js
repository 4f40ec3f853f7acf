dibujarReporte('Ranking de ventas por producto');
