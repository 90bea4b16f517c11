#!/usr/bin/env bash
# Installs what the runs need when it is missing (Mono and the libraries the plug-in loads, from
# Debian's packages; the .NET SDK must be on the machine), then builds the whole solution.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
command -v dotnet >/dev/null || { echo "build.sh: the .NET SDK (dotnet) is needed" >&2; exit 1; }
if ! command -v mono >/dev/null || [ ! -f /usr/lib/mono/4.5/Facades/netstandard.dll ] ||
   [ ! -f /usr/lib/mono/4.5/System.Web.Extensions.dll ] || [ ! -f /usr/lib/mono/4.5/Microsoft.CSharp.dll ]; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo=sudo
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q --no-install-recommends \
    mono-devel libmono-system-web-extensions4.0-cil libmono-microsoft-csharp4.0-cil
fi
dotnet build CYVERIA.sln -c Release -v q
