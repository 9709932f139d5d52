#!/usr/bin/env bash
# Starts EnvioWebService on this machine with what it needs: MariaDB with the schema, the API
# stand-in on 127.0.0.1:8085, a point-of-sale database made with stubs/OleDb's script and
# registered in ruta (kept in $DATOS, default ~/.envio_web_service), the culture the code needs,
# and an X display (Xvfb when there is none).
set -euo pipefail
raiz=$(cd "$(dirname "$0")" && pwd)
datos=${DATOS:-$HOME/.envio_web_service}
bash "$raiz/002_Welravel/db/iniciar_mariadb.sh"
dotnet build "$raiz/Facturacion.slnx" -v q -nologo
mkdir -p "$datos/api"
[ -f "$datos/punto_venta.db" ] || sqlite3 "$datos/punto_venta.db" < "$raiz/stubs/OleDb/crear_tablas.sql"
mysql -uroot -pDB_PASSWORD -h127.0.0.1 webservice44 -e "DELETE FROM ruta; INSERT INTO ruta VALUES ('$datos/punto_venta.db')"
mono "$raiz/stubs/ServidorAPI/bin/Debug/net48/ServidorAPI.exe" 8085 "$datos/api" &
trap "kill $! 2>/dev/null" EXIT
export LANG=ja_JP.UTF-8
cd "$raiz/002_Welravel/bin/Debug/net48"
if [ -n "${DISPLAY:-}" ]; then mono EnvioWebService.exe; else xvfb-run -a mono EnvioWebService.exe; fi
