dibujarReporte('Ventas: tablero gerencial');
