dibujarReporte('Ventas por fecha, resumido por forma de cobro');
