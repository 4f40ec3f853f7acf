dibujarReporte('Compras por familia, grupo y marca');
