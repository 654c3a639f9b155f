# Builds the installer with Mono's mcs (.NET Framework 4.x). APP: the folder packed as payload.zip.
APP ?= build/app
MCS = mcs -r:System.Windows.Forms.dll -r:System.Drawing.dll

all: build/Instalador.exe build/libshell32.so

build/desinstalar.exe: src/Desinstalador.cs src/Janela.cs
	mkdir -p build
	$(MCS) -target:winexe -out:$@ $^

build/app/EvdaDex.exe: stubs/EvdaDex.cs
	mkdir -p build/app
	$(MCS) -target:winexe -out:$@ $<

# remade on every run: APP may have changed
build/payload.zip: build/app/EvdaDex.exe FORCE
	rm -f $@
	cd $(APP) && zip -qr $(abspath $@) .

build/Instalador.exe: src/Instalador.cs src/Janela.cs build/payload.zip build/desinstalar.exe versao.txt
	$(MCS) -target:winexe -r:System.IO.Compression.dll -out:$@ src/Instalador.cs src/Janela.cs \
	  -resource:build/payload.zip,payload.zip -resource:build/desinstalar.exe,desinstalar.exe -resource:versao.txt,versao.txt

# stand-in for shell32.dll, beside the exe, where Mono looks for it
build/libshell32.so: stubs/shell32.c
	mkdir -p build
	gcc -shared -fPIC -o $@ $<

test: all
	xvfb-run -a bash tests/testes.sh

clean:
	rm -rf build

.PHONY: all test clean FORCE
