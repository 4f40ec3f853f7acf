dibujarReporte('Ratios financieros');
