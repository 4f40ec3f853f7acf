#!/usr/bin/env bash
# DravaVo: build | test | start. Installs from Debian's packages what is missing, then starts the services the program needs.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
STATE="$ROOT/.run"
mkdir -p "$STATE"

need_packages() {
  local missing=()
  for p in mono-complete xvfb postgresql-15 chromium; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  dotnet build "$ROOT/src/DravaVo.csproj" -v q -nologo
}

# PostgreSQL 15 in a private data folder (as the postgres user, socket only), then the SQL Server stand-in on it.
PGBIN=/usr/lib/postgresql/15/bin
PGDIR="/tmp/dravavo-pg-$(echo "$ROOT" | md5sum | cut -c1-8)"
SQL_PORT=14330
start_database() {
  [ -f "$STATE/sqlserver.pid" ] && kill "$(cat "$STATE/sqlserver.pid")" 2>/dev/null || true
  [ -f "$PGDIR/data/postmaster.pid" ] && runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDIR/data" -m immediate stop >/dev/null 2>&1 || true
  rm -rf "$PGDIR"; mkdir -p "$PGDIR"; chown postgres "$PGDIR"
  runuser -u postgres -- "$PGBIN/initdb" -D "$PGDIR/data" -A trust -U postgres >/dev/null
  runuser -u postgres -- "$PGBIN/pg_ctl" -D "$PGDIR/data" -l "$PGDIR/log" -w \
    -o "-k $PGDIR -p 54329 -c listen_addresses=''" start >/dev/null
  dotnet build "$ROOT/stubs/SqlServer/SqlServer.csproj" -v q -nologo >/dev/null
  dotnet "$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$SQL_PORT" \
    "Host=$PGDIR;Port=54329;Username=postgres;Database=postgres" "$ROOT/sql/schema.sql" "$@" >"$STATE/sqlserver.log" 2>&1 &
  echo $! >"$STATE/sqlserver.pid"
  for _ in $(seq 60); do grep -q escuchando "$STATE/sqlserver.log" && return 0; kill -0 "$(cat "$STATE/sqlserver.pid")" 2>/dev/null || break; sleep 1; done
  cat "$STATE/sqlserver.log" >&2; return 1
}

start_display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:57
    if ! xdpyinfo >/dev/null 2>&1; then
      rm -f /tmp/.X57-lock /tmp/.X11-unix/X57
      Xvfb :57 -screen 0 1280x900x24 >"$STATE/xvfb.log" 2>&1 &
      sleep 2
    fi
  fi
}

case "${1:-}" in
  build)
    need_packages; build ;;
  test)
    need_packages; start_display; start_database "$ROOT"/tests/data/*.sql
    dotnet test "$ROOT/tests/DravaVo.Tests/DravaVo.Tests.csproj" -nologo ;;
  start)
    need_packages; build; start_display; start_database "$ROOT"/tests/data/*.sql
    # The program reads its settings from C:\dorrolor\dashboard, which Mono takes as a relative folder name.
    RUN="$STATE/app"; mkdir -p "$RUN/C:\\dorrolor\\dashboard"
    cp "$ROOT"/dashboard/* "$RUN/C:\\dorrolor\\dashboard/" 2>/dev/null || true
    cd "$RUN" && exec mono "$ROOT/src/bin/Debug/net48/DravaVo.exe" ;;
  *)
    echo "uso: $0 build|test|start" >&2; exit 2 ;;
esac
