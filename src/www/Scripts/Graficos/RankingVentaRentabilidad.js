dibujarReporte('Ranking de rentabilidad de ventas');
