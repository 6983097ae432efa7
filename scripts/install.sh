#!/usr/bin/env bash
# Installs what a new Debian machine needs to run the portal: Mono with its FastCGI server, nginx and MariaDB.
# The .NET SDK (for the build, the back-end stand-in and the tests) is expected on the PATH.
set -euo pipefail
packages="mono-devel libmono-microsoft-web-infrastructure1.0-cil mono-fastcgi-server4 nginx-light mariadb-server curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages
fi
