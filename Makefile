# `make test` builds the library, the card stand-in, the tests and the example, then runs the tests.
# `make example` builds them and runs the example on example/input.txt.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT_CONSOLE = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS_OUT = tests/bin/Debug/net48
EXAMPLE_OUT = example/bin/Debug/net48

build:
	dotnet build tests/JYUSB61901.Tests.csproj
	dotnet build example/JYUSB61901.Example.csproj
	for out in $(TESTS_OUT) $(EXAMPLE_OUT); do \
		gcc -shared -fPIC -O2 -Wall -o $$out/libusb-dask64.so stubs/usb-dask64/usb-dask64.c -lm || exit 1; \
	done

test: build
	mono $(XUNIT_CONSOLE) $(TESTS_OUT)/JYUSB61901.Tests.dll -noshadow

example: build
	USB61901_STUB_INPUT=example/input.txt mono $(EXAMPLE_OUT)/JYUSB61901.Example.exe

.PHONY: build test example
