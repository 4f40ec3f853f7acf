dibujarReporte('Clientes: días sin comprar');
