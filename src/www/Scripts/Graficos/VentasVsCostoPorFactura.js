dibujarReporte('Ventas vs. costo por factura');
