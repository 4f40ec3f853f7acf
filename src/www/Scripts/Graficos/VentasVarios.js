dibujarReporte('Ventas por familia, grupo y marca');
