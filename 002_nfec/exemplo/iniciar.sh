#!/usr/bin/env bash
# Starts the example host: bash 002_nfec/exemplo/iniciar.sh <Metodo> [argumentos...]
# Installs the Debian packages that are missing, builds what is missing or stale, makes the
# PathPrincipal tree and the test certificate, starts the SEFAZ stand-in (port 8555) and the SMTP
# server (port 8025) when they are not running, then runs exemplo.exe, which applies nfe.txt to
# HKCU\nfe and calls nfecsharp.<Metodo>.
set -euo pipefail
bash "$(dirname "${BASH_SOURCE[0]}")/../../tests/instala.sh"

RAIZ="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
EXEMPLO="$RAIZ/002_nfec/exemplo"
export NFEC_DADOS="${NFEC_DADOS:-$HOME/nfec-exemplo}"
SERIE=4E4645434345464E  # a palindrome of bytes: certmgr lists serials byte-reversed
SENHA=nfec
PORTA_SEFAZ=8555
PORTA_SMTP=8025
EXE="$EXEMPLO/bin/Debug/net48/exemplo.exe"
SEFAZ="$RAIZ/stubs/sefaz/bin/Debug/net48/sefaz.exe"
NFEDEL="$RAIZ/stubs/nfedel/bin/libnfedel.so"

desatualizado()
{
    local saida="$1"; shift
    [ ! -f "$saida" ] || [ -n "$(find "$@" -path '*/obj' -prune -o -path '*/bin' -prune -o \( -name '*.cs' -o -name '*.csproj' -o -name '*.c' \) -newer "$saida" -print -quit)" ]
}

compila()
{
    echo "iniciar.sh: compilando $1" >&2
    shift
    "$@" >"$NFEC_DADOS/compilacao.log" 2>&1 || { cat "$NFEC_DADOS/compilacao.log" >&2; exit 1; }
}

escutando()
{
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

aguarda_porta()
{
    for _ in $(seq 1 60); do
        escutando "$1" && return 0
        sleep 0.5
    done
    echo "iniciar.sh: $2 não escuta na porta $1 (veja $NFEC_DADOS/$2.log)" >&2
    return 1
}

for pasta in arquivos/assinado/cancelamento arquivos/assinado/inutilizacao arquivos/assinado/ConfRecebto \
    arquivos/gerados arquivos/PDF arquivos/procNFe arquivos/CCe arquivos/DownloadNFe \
    lotes/transmitidos retornos schemas; do
    mkdir -p "$NFEC_DADOS/nfe/$pasta"
done
mkdir -p "$NFEC_DADOS/sefaz" "$NFEC_DADOS/email/tmp" "$NFEC_DADOS/email/new" "$NFEC_DADOS/email/cur"

if desatualizado "$EXE" "$EXEMPLO" "$RAIZ/002_nfec/src" "$RAIZ/001_BACKUPARQUIVOSDALSAFEN/src"; then
    compila exemplo dotnet build -nologo "$EXEMPLO/exemplo.csproj"
fi
if desatualizado "$SEFAZ" "$RAIZ/stubs/sefaz"; then
    compila sefaz dotnet build -nologo "$RAIZ/stubs/sefaz"
fi
if desatualizado "$NFEDEL" "$RAIZ/stubs/nfedel"; then
    mkdir -p "$(dirname "$NFEDEL")"
    compila nfedel gcc -shared -fPIC -o "$NFEDEL" "$RAIZ/stubs/nfedel/nfedel.c"
fi

if ! grep -qi "$SERIE" <<<"$(certmgr -list -c My 2>/dev/null)"; then
    TMPCERT="$(mktemp -d)"
    openssl req -x509 -key "$RAIZ/tests/chave.pem" -days 3650 -set_serial "0x$SERIE" -subj "/CN=NFEC EXEMPLO" \
        -out "$TMPCERT/certificado.pem" 2>/dev/null
    openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$SENHA" \
        -inkey "$RAIZ/tests/chave.pem" -in "$TMPCERT/certificado.pem" -out "$TMPCERT/certificado.pfx"
    certmgr -add -c -p "$SENHA" My "$TMPCERT/certificado.pfx" </dev/null >/dev/null
    rm -rf "$TMPCERT"
fi

if ! escutando "$PORTA_SEFAZ"; then
    setsid nohup mono "$SEFAZ" "$PORTA_SEFAZ" "$NFEC_DADOS/sefaz" >"$NFEC_DADOS/sefaz.log" 2>&1 </dev/null &
    echo $! >"$NFEC_DADOS/sefaz.pid"
    aguarda_porta "$PORTA_SEFAZ" sefaz
fi
if ! escutando "$PORTA_SMTP"; then
    setsid nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$PORTA_SMTP" -c aiosmtpd.handlers.Mailbox "$NFEC_DADOS/email" \
        >"$NFEC_DADOS/smtp.log" 2>&1 </dev/null &
    echo $! >"$NFEC_DADOS/smtp.pid"
    aguarda_porta "$PORTA_SMTP" smtp
fi

export MONO_IOMAP=all
export LD_LIBRARY_PATH="$(dirname "$NFEDEL")${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec xvfb-run -a mono "$EXE" "$@"
