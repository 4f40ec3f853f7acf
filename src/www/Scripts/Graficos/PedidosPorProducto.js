dibujarReporte('Pedidos por producto');
