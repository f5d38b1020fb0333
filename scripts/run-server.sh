#!/usr/bin/env bash
# Starts the SoldaFen server on http://127.0.0.1:5293/.
# Without ConnectionStrings__SoldaFen it starts a throwaway PostgreSQL first (scripts/postgres.sh),
# whose data is gone when the server stops. SoldaFen__OwnerSecret is the owner's sign-in password.
set -euo pipefail
cd "$(dirname "$0")/.."
: "${SoldaFen__OwnerSecret:?Set SoldaFen__OwnerSecret to the owner password}"
if [ -z "${ConnectionStrings__SoldaFen:-}" ]; then
  source scripts/postgres.sh
  export ConnectionStrings__SoldaFen="$SOLDAFEN_DB"
fi
export SoldaFen__TokenKey="${SoldaFen__TokenKey:-$(head -c 48 /dev/urandom | base64 | tr -d '\n')}"
export SoldaFen__SecretKey="${SoldaFen__SecretKey:-$(head -c 48 /dev/urandom | base64 | tr -d '\n')}"
export SoldaFen__StorageRoot="${SoldaFen__StorageRoot:-$PWD/data/storage}"
export Email__PickupDirectory="${Email__PickupDirectory-$PWD/data/mail}"
dotnet run --project 007_SoldaFenApi/SoldaFen.Api.csproj --urls "${SOLDAFEN_URLS:-http://127.0.0.1:5293}"
