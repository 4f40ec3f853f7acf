dibujarReporte('Ranking de ventas por vendedor');
