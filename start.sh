#!/usr/bin/env bash
# Builds the launcher, lays out an install folder outside the source tree, serves the site and CDN
# stand-in (stubs/cdn) on 127.0.0.1 and runs the launcher under Mono. Standard input and output are
# the page (the WebView2 stand-in); build and server output go elsewhere.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
install=${NORBEZA_INSTALL_DIR:-/tmp/norbeza-omega}
port=${NORBEZA_CDN_PORT:-8765}

dotnet build "$root/src/NorbeRen" -nologo -v quiet >&2
mkdir -p "$install"
bin="$root/src/NorbeRen/bin/Debug/net48"
cp "$bin"/*.exe "$bin"/*.dll "$bin"/*.config "$install/"
install -m 755 "$root/stubs/client/NorbezaClient.exe" "$install/NorbezaClient.exe"
cat > "$install/launcher.local.config" <<CONFIG
<appSettings>
  <add key="LauncherUrl" value="http://127.0.0.1:$port" />
  <add key="CdnBaseUrl" value="http://127.0.0.1:$port" />
</appSettings>
CONFIG

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root/stubs/cdn" >"$install/cdn.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
kill -0 "$server" 2>/dev/null || { echo "the CDN stand-in could not start on port $port (see $install/cdn.log)" >&2; exit 1; }

export PATH="$root/stubs/bin:$PATH" MONO_IOMAP=all
cd "$install"
if [ -n "${DISPLAY:-}" ]; then
  mono NorbeRen.exe
else
  xvfb-run -a mono NorbeRen.exe
fi
