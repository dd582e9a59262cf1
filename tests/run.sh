#!/usr/bin/env bash
# The README's test command: installs what is missing, builds both parts and the stand-ins, runs
# every test (the tests start the SEFAZ stand-in and aiosmtpd and stop them) and ends with
# "N passed, N failed".
set -euo pipefail
raiz="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
bash "$raiz/tests/instala.sh"

dotnet build -nologo -v q "$raiz/stubs/sefaz/sefaz.csproj"
dotnet build -nologo -v q "$raiz/002_nfec/exemplo/exemplo.csproj"
dotnet build -nologo -v q "$raiz/tests/Testes.csproj"
mkdir -p "$raiz/stubs/nfedel/bin"
gcc -shared -fPIC -o "$raiz/stubs/nfedel/bin/libnfedel.so" "$raiz/stubs/nfedel/nfedel.c"

resultado="$raiz/tests/bin/resultado.xml"
rm -f "$resultado"
cd "$raiz/tests/bin/Debug/net48"
MONO_IOMAP=all LD_LIBRARY_PATH="$raiz/stubs/nfedel/bin" xvfb-run -a \
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" Testes.dll -xml "$resultado" || true

atributo() { grep -o "<assembly [^>]*" "$resultado" | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*"; }
[ -f "$resultado" ] || { echo "0 passed, 1 failed"; exit 1; }
aprovados=$(atributo passed)
falhas=$(( $(atributo failed) + $(atributo errors) ))
echo "$aprovados passed, $falhas failed"
[ "$falhas" -eq 0 ] && [ "$aprovados" -gt 0 ]
