#!/usr/bin/env bash
# Сборка RalreDex под Mono: ./build.sh — собрать и сложить образ установки out/agent/;
# ./build.sh test — собрать и прогнать все тесты (последняя строка: "N passed, N failed").
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD

# Части, которые собираются сейчас (имя для тестов и путь к проекту).
PARTS=(
  "Abstractions:RalreDex.Agent.Abstractions/RalreDex.Agent.Abstractions.csproj"
  "Statistics:RalreDex.Statistics/RalreDex.Statistics.csproj"
  "Agent:RalreDex.Agent/RalreDex.Agent.csproj"
  "Updater:RalreDex.Updater/RalreDex.Updater.csproj"
  "OneC:RalreDex.OneC.Module/RalreDex.OneC.Module.csproj"
  "Setup:RalreDex.Setup/RalreDex.Setup.csproj"
)

install_prerequisites() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v xvfb-run >/dev/null || missing+=(xvfb)
  command -v xauth >/dev/null || missing+=(xauth)
  [ -e /usr/include/sqlite3.h ] || missing+=(libsqlite3-dev)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

part_names() { local IFS=' '; local names=(); for p in "${PARTS[@]}"; do names+=("${p%%:*}"); done; echo "${names[*]}"; }

build_parts() {
  for p in "${PARTS[@]}"; do
    [ "${p%%:*}" = Setup ] && continue  # установщик встраивает образ, его собирает pack_setup
    dotnet build "${p#*:}" -c Release -nologo -v q -clp:ErrorsOnly
  done
}

assemble_image() {
  local out=$ROOT/out/agent
  rm -rf "$out"; mkdir -p "$out/Modules"
  for p in "${PARTS[@]}"; do
    local name=${p%%:*} dir; dir=$(dirname "${p#*:}")/bin/Release
    case $name in
      Agent) cp -r "$dir"/. "$out/" ;;
      Updater) cp "$dir"/RalreDex.Updater.exe* "$out/" ;;
      Statistics|OneC) mkdir -p "$out/Modules/$name"; cp "$dir"/*.dll "$out/Modules/$name/"; rm -f "$out/Modules/$name/RalreDex.Agent.Abstractions.dll" ;;
    esac
  done
}

# Образ out/agent/ упаковывается в out/RalreDex.Agent.Payload.zip, который RalreDex.Setup.exe встраивает.
pack_setup() {
  case " $(part_names) " in *" Setup "*) ;; *) return 0 ;; esac
  rm -f "$ROOT/out/RalreDex.Agent.Payload.zip"
  python3 - "$ROOT/out/agent" "$ROOT/out/RalreDex.Agent.Payload.zip" <<'PY'
import os, sys, zipfile
root, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, files in os.walk(root):
        for name in files:
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, root).replace(os.sep, "/"))
PY
  dotnet build RalreDex.Setup/RalreDex.Setup.csproj -c Release -nologo -v q -clp:ErrorsOnly
}

run_tests() {
  # Заменитель-сервер (net10.0) для тестов; tests/Common/StubServer.cs запускает его сам.
  dotnet build stubs/Server/RalreDex.StubServer.csproj -c Release -nologo -v q -clp:ErrorsOnly
  dotnet build tests/RalreDex.Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly "-p:Parts=$(part_names)"
  local runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
  local log; log=$(mktemp)
  set +e
  # Xvfb сам выбирает свободный дисплей (-displayfd) и называет его, когда готов.
  local display_file; display_file=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$display_file" 2>"$log.xvfb" &
  local xvfb=$!
  for _ in $(seq 600); do [ -s "$display_file" ] && break; sleep 0.1; done
  [ -s "$display_file" ] || { kill "$xvfb" 2>/dev/null; echo "Xvfb не назвал дисплей за минуту, тесты не запущены; его вывод: $log.xvfb"; return 1; }
  DISPLAY=":$(head -1 "$display_file")" timeout 1800 mono "$runner" tests/bin/Release/RalreDex.Tests.dll -noshadow -parallel none 2>&1 | tee "$log"
  kill "$xvfb" 2>/dev/null
  set -e
  local total failed errors
  total=$(grep -oE 'Total: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  failed=$(grep -oE 'Failed: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  errors=$(grep -oE 'Errors: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 1)
  [ -n "$total" ] || total=0
  failed=$((failed + errors))
  echo "$((total - failed)) passed, $failed failed"
  [ "$total" -gt 0 ] && [ "$failed" -eq 0 ]
}

install_prerequisites
build_parts
assemble_image
pack_setup
if [ "${1:-}" = "test" ]; then run_tests; fi
