#!/usr/bin/env bash
# ./run.sh test: installs what a new machine lacks, builds the launcher and the stand-ins, writes
# the stand-in release, starts the stand-in storage and passes the tests. ./run.sh start: builds,
# starts the storage and the launcher; with PUBLISH_LAUNCHER=<a.b.c.d> the channel offers a newer
# launcher built from this source. ./run.sh layout: lays out a registered 0.6.2 to update.
set -euo pipefail
cd "$(dirname "$0")"
repo=$(pwd)
games=/srv/caltelor   # fixed working folder: the launcher's X:\ paths live below it under Mono
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

install() {
  local need=()
  command -v mono >/dev/null || need+=(mono-devel)
  [ -e /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need+=(libmono-system-windows-forms4.0-cil)
  [ -e /usr/lib/mono/4.5/System.Web.dll ] || need+=(libmono-system-web4.0-cil)
  [ -e /usr/lib/mono/4.5/System.Web.Extensions.dll ] || need+=(libmono-system-web-extensions4.0-cil)
  command -v Xvfb >/dev/null || need+=(xvfb)
  command -v nginx >/dev/null || need+=(nginx)
  [ -e /etc/ca-certificates/update.d/mono-keystore ] || need+=(ca-certificates-mono)
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
}

build() {
  dotnet build src/CalteLor.csproj -c Release -o build/launcher -nologo -v q
  for stub in setup game release; do dotnet build stubs/$stub -c Release -o build/stubs/$stub -nologo -v q; done
  gcc -shared -fPIC -o build/stubs/libwinapi.so stubs/native/winapi.c
  mkdir -p ~/.mono
  printf '<configuration>\n  <dllmap dll="kernel32.dll" target="%s"/>\n  <dllmap dll="user32.dll" target="%s"/>\n</configuration>\n' \
    "$repo/build/stubs/libwinapi.so" "$repo/build/stubs/libwinapi.so" > ~/.mono/config
  local newer=()
  if [ -n "${PUBLISH_LAUNCHER:-}" ]; then
    dotnet build src/CalteLor.csproj -c Release -p:Version="$PUBLISH_LAUNCHER" -o build/launcher-next -nologo -v q
    newer=(build/launcher-next/CalteLor.exe)
  fi
  rm -rf build/release
  mono build/stubs/release/Release.exe build/release build/stubs/setup/GAMMA-COOP-Setup.exe \
    build/stubs/game/GameStandIn.exe stubs/channel-key.xml "${newer[@]}"
  stubs/storage.sh build/release build/storage
}

display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    if ! kill -0 "$(tr -d ' ' 2>/dev/null < /tmp/.X77-lock)" 2>/dev/null; then
      rm -f /tmp/.X77-lock /tmp/.X11-unix/X77
      Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1
    fi
  fi
}

case "${1:-}" in
  test)
    export PUBLISH_LAUNCHER=${PUBLISH_LAUNCHER:-0.1.1.0}
    install; build; display
    dotnet test tests/CalteLor.Tests -nologo -v q --logger "console;verbosity=normal"
    ;;
  start)
    install; build; display
    mkdir -p "$games" && cd "$games"
    exec mono "$repo/build/launcher/CalteLor.exe" "${@:2}"
    ;;
  layout)
    mkdir -p "$games" && cd "$games"
    mono "$repo/build/stubs/release/Release.exe" --layout "$repo/build/release" "${2:-C:\Games\Coop}"
    ;;
  *) echo "usage: ./run.sh test | start | layout [X:\folder]" >&2; exit 2 ;;
esac
