dibujarReporte('Clientes: frecuencia de compra');
