dibujarReporte('Ranking de ventas por fecha');
