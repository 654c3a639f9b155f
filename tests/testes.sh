#!/usr/bin/env bash
# Testes de ponta a ponta: rodam os programas de build/, cada um com HOME num temporário novo (precisa de X).
cd "$(dirname "$0")/.."
exe=$PWD/build/Instalador.exe
passou=0; falhou=0

novo() {
    export HOME=$(mktemp -d)
    P=$HOME/.local/share/EvdaDex
    K=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall
    MENU="$HOME/.config/Microsoft/Windows/Start Menu/Programs/EvdaDex.lnk"; MESA=$HOME/Desktop/EvdaDex.lnk
}
# valor de registro gravado pelo Mono em values.xml
valor() { tr -d '\n' < "$K/evdadex/values.xml" | grep -o "name=\"$1\"type=\"[a-z]*\">[^<]*" | sed 's/.*>//'; }
# espera a janela do app stand-in e a encerra
app_abriu() { timeout 20 xdotool search --sync --name '^EvdaDex$' >/dev/null; local r=$?; pkill -f "$P/EvdaDex.exe"; return $r; }

silencioso() {
    novo
    mono "$exe" /abrir /s 2>/dev/null && app_abriu || return 1
    [ -f "$P/EvdaDex.exe" ] && [ -f "$P/Desinstalar EvdaDex.exe" ] || return 1
    for l in "$MENU" "$MESA"; do lnkinfo "$l" | grep -q "Local path.*: $P/EvdaDex.exe$" || return 1; done
    [ "$(valor DisplayVersion)" = "$(cat versao.txt)" ] && [ "$(valor InstallLocation)" = "$P" ] &&
        [[ "$(valor QuietUninstallString)" == *" /S" ]]
}

atualizacao() {
    novo
    mono "$exe" /S 2>/dev/null && touch "$P/sobra.txt" && mkdir "$K/velho" || return 1
    printf '<values>\n<value name="DisplayName"\ntype="string">EvdaDex 0.9</value>\n</values>\n' > "$K/velho/values.xml"
    mono "$exe" /S 2>/dev/null && [ ! -e "$P/sobra.txt" ] && [ ! -e "$K/velho" ] && [ "$(valor DisplayName)" = EvdaDex ]
}

falha() {
    novo
    mkdir -p "$(dirname "$P")" && touch "$P"
    mono "$exe" /S 2>/dev/null; [ $? = 1 ]
}

desinstalar() {
    novo
    mono "$exe" /S 2>/dev/null && mono "$P/Desinstalar EvdaDex.exe" /S &&
        [ ! -e "$P" ] && [ ! -e "$MENU" ] && [ ! -e "$MESA" ] && [ ! -e "$K/evdadex" ]
}

janela() {
    novo
    mono "$exe" 2>/dev/null & local pid=$!
    local w=$(timeout 20 xdotool search --sync --onlyvisible --name "^EvdaDex$" | head -1)
    sleep 2
    xdotool mousemove --window "$w" 240 250 click 1; sleep 0.5      # desmarca a caixa
    xdotool mousemove --window "$w" 360 344 click 1                  # Instalar
    for i in $(seq 40); do [ -f "$K/evdadex/values.xml" ] && break; sleep 0.5; done
    sleep 2
    [ -f "$P/Desinstalar EvdaDex.exe" ] && [ -f "$MENU" ] && [ ! -e "$MESA" ] || { kill $pid; return 1; }
    xdotool mousemove --window "$w" 275 344 click 1                  # Abrir EvdaDex
    for i in $(seq 40); do kill -0 $pid 2>/dev/null || break; sleep 0.5; done
    kill $pid 2>/dev/null; wait $pid && app_abriu
}

for t in silencioso atualizacao falha desinstalar janela; do
    if $t; then passou=$((passou + 1)); echo "ok: $t"; else falhou=$((falhou + 1)); echo "FALHOU: $t"; fi
done
echo "$passou passed, $falhou failed"
[ $falhou = 0 ]
