#!/usr/bin/env bash
# Pruebas del atajo: arma el exe fino y el que lleva stubs/paquete, y los corre
# con Mono como un usuario (carpeta de datos propia, stubs/ en el PATH, Xvfb).
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
set -u
raiz=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
export HOME=$tmp/casa XDG_DATA_HOME=$tmp/casa/datos
mkdir -p "$HOME"
pasaron=0 fallaron=0

# Anota el resultado del comando anterior.
anotar() {
    if [ $? = 0 ]; then pasaron=$((pasaron + 1)); echo "ok: $1"
    else fallaron=$((fallaron + 1)); echo "FALLO: $1"; cat "$tmp/salida"; fi
}

armar() {
    dotnet build "$raiz/src/MotorNandutiHax.csproj" -nologo -v q -o "$tmp/$1" "${@:2}" >"$tmp/armado" 2>&1 \
        || { cat "$tmp/armado"; echo "0 passed, 1 failed"; exit 1; }
}

# Corre el exe de la carpeta $1 con stubs/ en el PATH.
correr() {
    PATH="$raiz/stubs:$PATH" timeout 30 mono "$1/MotorNandutiHax.exe" "${@:2}" >"$tmp/salida" 2>&1
    codigo=$?
}

# El bat corre después de que el atajo sale: espera su línea.
esperar() {
    for i in $(seq 40); do grep -qxF "$1" "$tmp/salida" && return 0; sleep 0.25; done
    return 1
}

# Corre el exe con el PATH $1 y aprieta Enter en su ventana hasta que sale.
con_ventana() {
    PATH=$1 mono "$2/MotorNandutiHax.exe" >"$tmp/salida" 2>&1 &
    local p=$!
    ventana=$(timeout 30 xdotool search --sync --name '^Motor NandutiHax$' 2>/dev/null | head -1)
    for i in $(seq 60); do
        kill -0 $p 2>/dev/null || break
        [ -n "$ventana" ] && xdotool key --window "$ventana" Return 2>/dev/null
        sleep 0.5
    done
    kill $p 2>/dev/null
    wait $p
    codigo=$?
}

armar fino
armar lleno -p:Paquete="$raiz/stubs/paquete"
mkdir "$tmp/junto"
cp "$tmp/fino/MotorNandutiHax.exe" "$raiz/stubs/paquete/MotorNandutiHax.bat" "$tmp/junto/"

correr "$tmp/junto" uno 'di"jo'
[ $codigo = 0 ] && esperar "MotorNandutiHax.bat en $tmp/junto con: uno dijo"
anotar "1: lanza el bat de al lado, en su carpeta, con los argumentos sin comillas"

datos=$XDG_DATA_HOME/MotorNandutiHax
prog=$datos/programa-$(cat "$raiz/stubs/paquete/version.txt")
mkdir -p "$datos/programa-viejo"
correr "$tmp/lleno" uno dos
[ $codigo = 0 ] && esperar "MotorNandutiHax.bat en $prog con: uno dos" \
    && diff -r "$raiz/stubs/paquete" "$prog" && [ ! -e "$datos/programa-viejo" ]
anotar "2: desempaqueta en programa-<versión>, borra las viejas y lanza desde ahí"

echo 9.9 >"$prog/version.txt"
echo corto >"$prog/datos/leeme.txt"
correr "$tmp/lleno"
[ $codigo = 0 ] && esperar "MotorNandutiHax.bat en $prog con: " && [ "$(cat "$prog/version.txt")" = 9.9 ] \
    && cmp "$raiz/stubs/paquete/datos/leeme.txt" "$prog/datos/leeme.txt"
anotar "2: deja el archivo del mismo tamaño y reescribe el de otro tamaño"

con_ventana "$raiz/stubs:$PATH" "$tmp/fino"
[ -n "$ventana" ] && [ $codigo = 1 ] && sleep 1 && ! grep -q MotorNandutiHax.bat "$tmp/salida"
anotar "3: sin bat ni paquete avisa, no lanza nada y sale con 1"

con_ventana "$PATH" "$tmp/junto"
[ -n "$ventana" ] && [ $codigo = 1 ]
anotar "4: sin cmd.exe muestra el error y sale con 1"

echo "$pasaron passed, $fallaron failed"
[ $fallaron = 0 ]
