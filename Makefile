# build: the solution into bin/, and the stand-ins of stubs/ beside it
# test:  also sets up the stand-in machine, then runs the tests under Mono
export MONO_IOMAP = all
export WINSTUB_DIR ?= /var/lib/winstub
XUNIT = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

build:
	dotnet build DorroRo.slnx
	gcc -Wall -O2 -shared -fPIC -o bin/libwinstub.so stubs/winstub.c -lpthread -ldl
	gcc -Wall -O2 -DSC_MAIN -o bin/sc stubs/winstub.c -lpthread -ldl
	mkdir -p bin/x64
	gcc -Wall -O2 -shared -fPIC -o bin/x64/WeldaTixLibrary.dll stubs/WeldaTixLibrary.c

machine: build
	stubs/machine.sh $(CURDIR)/bin/

# the tests start from a stand-in machine state of their own, whatever an earlier run left
test: WINSTUB_DIR = $(CURDIR)/bin/winstub
test: machine
	rm -rf $(WINSTUB_DIR)
	mono $(XUNIT) bin/Tests.dll -noshadow -parallel none

start: machine
	cd bin && mono-service -l:$(WINSTUB_DIR)/DorroRo.lock DorroRo.exe

install: machine
	mono bin/InstallerHost.exe bin/BRIVERIAGamingCenterInstaller.dll /SrcDir=$(CURDIR)/src/BRIVERIAGamingCenterInstaller/

uninstall:
	mono bin/InstallerHost.exe /u bin/BRIVERIAGamingCenterInstaller.dll

.PHONY: build machine test start install uninstall
