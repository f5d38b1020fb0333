#!/usr/bin/env bash
# Builds the solution and runs the tests against a throwaway PostgreSQL (or SOLDAFEN_DB when set).
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${SOLDAFEN_DB:-}" ]; then source scripts/postgres.sh; fi
dotnet build SoldaFen.slnx -v q -nologo
dotnet test tests/SoldaFen.Tests/SoldaFen.Tests.csproj --no-build -v q -nologo
