#!/usr/bin/env bash
# Builds both parts, the stand-ins and the tests, then runs the tests under Mono: bash build.sh
set -eu
cd "$(dirname "$0")"
dotnet build QuaneVia.slnx
# QuaneVia runs as a copy of Mono's runtime named after it, so that its one-instance check sees it.
cp "$(readlink -f "$(command -v mono)")" QuaneVia/bin/Debug/net48/QuaneVia
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
# Mono keeps the registry under HOME: the tests start from an empty one.
HOME=$(mktemp -d) MONO_IOMAP=all mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow
