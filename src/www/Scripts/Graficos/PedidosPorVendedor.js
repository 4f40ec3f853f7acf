dibujarReporte('Pedidos por vendedor');
