#!/usr/bin/env bash
# DravaVo: build | test | start. Installs from Debian's packages what is missing, then starts the services the program needs.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
STATE="$ROOT/.run"
mkdir -p "$STATE"

need_packages() {
  local missing=()
  for p in mono-complete xvfb; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  dotnet build "$ROOT/src/DravaVo.csproj" -v q -nologo
}

start_display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:57
    if ! xdpyinfo >/dev/null 2>&1 && ! [ -e /tmp/.X11-unix/X57 ]; then
      Xvfb :57 -screen 0 1280x900x24 >"$STATE/xvfb.log" 2>&1 &
      sleep 2
    fi
  fi
}

case "${1:-}" in
  build)
    need_packages; build ;;
  test)
    need_packages; start_display
    dotnet test "$ROOT/tests/DravaVo.Tests/DravaVo.Tests.csproj" -nologo ;;
  start)
    need_packages; build; start_display
    # The program reads its settings from C:\dorrolor\dashboard, which Mono takes as a relative folder name.
    RUN="$STATE/app"; mkdir -p "$RUN/C:\\dorrolor\\dashboard"
    cp "$ROOT"/dashboard/* "$RUN/C:\\dorrolor\\dashboard/" 2>/dev/null || true
    cd "$RUN" && exec mono "$ROOT/src/bin/Debug/net48/DravaVo.exe" ;;
  *)
    echo "uso: $0 build|test|start" >&2; exit 2 ;;
esac
