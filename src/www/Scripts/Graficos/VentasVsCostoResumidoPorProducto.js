dibujarReporte('Ventas vs. costo resumido por producto');
