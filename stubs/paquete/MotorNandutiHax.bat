# Stand-in del script de arranque del motor, en sh porque lo corre el stubs/cmd.exe:
# solo muestra en qué carpeta corre y qué argumentos recibió.
echo "MotorNandutiHax.bat en $(pwd) con: $*"
