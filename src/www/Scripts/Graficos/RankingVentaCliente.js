dibujarReporte('Ranking de ventas por cliente');
