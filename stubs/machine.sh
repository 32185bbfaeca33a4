#!/bin/bash
# Stand-in for a supported machine: writes into Mono's registry what Windows and the product's setup
# hold there, and makes the folders that exist on such a machine. Usage: machine.sh INSTALLED_DIR/
# Set MANUFACTURER, MODEL or CPU to make another machine.
set -e
registry=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine
state=${WINSTUB_DIR:-/var/lib/winstub}

# key (lowercase, / between names) then name=value pairs, each a string
set_values() {
    mkdir -p "$registry/$1"
    local key=$1 pair
    shift
    {
        echo "<values>"
        for pair in "$@"; do
            echo "<value name=\"${pair%%=*}\" type=\"string\">${pair#*=}</value>"
        done
        echo "</values>"
    } > "$registry/$key/values.xml"
}

set_values hardware/description/system/bios "SystemManufacturer=${MANUFACTURER-OBRODOR Computer Inc.}" "SystemProductName=${MODEL-G15DR}"
set_values hardware/description/system/centralprocessor/0 "ProcessorNameString=${CPU-Intel(R) Core(TM) i7-10870H CPU @ 2.20GHz}"
set_values "software/briveria/briveria gaming control service" "InstalledDir=$1"
# The common data folder, which Windows lets the installer create with an Everyone rule; Mono can't set that rule.
mkdir -p /usr/share/BRIVERIA/DorroRo/Data "$state"
