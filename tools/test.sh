#!/usr/bin/env bash
# Installs what the tests need, builds every project in the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test DravoRio.sln
