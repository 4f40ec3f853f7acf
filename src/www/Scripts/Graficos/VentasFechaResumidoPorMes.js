dibujarReporte('Ventas por fecha, resumido por mes');
