#!/usr/bin/env bash
# Builds everything, starts what is not running yet, and runs the tests against the started portal.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root" -nologo -v q
bash "$root/scripts/start.sh"
dotnet test "$root/tests/PasswordReset.Tests" --no-build -nologo
