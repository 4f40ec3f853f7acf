dibujarReporte('Pedidos por cliente');
