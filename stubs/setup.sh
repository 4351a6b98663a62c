#!/bin/sh
# Stand-in for the product's setup and the operations console's install: writes the
# install-time settings into HKLM for this machine (Mono's registry; MONO_REGISTRY_PATH moves
# it): McfUrl to a fresh copy of the MOM Connector Framework stand-in's seed file (the path
# given, by default ./Mom.xml), ResolutionState 222, and Directory to this folder, where the
# opapost2 stand-in lies.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mom=$(realpath "${1:-Mom.xml}")
cp "$stubs/Mom.xml" "$mom"
csharp -e "
var connector = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\ProductConnector\Solvolia Centric Manager\");
connector.SetValue(\"McfUrl\", @\"$mom\");
connector.SetValue(\"ResolutionState\", \"222\");
connector.Close();
var console = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Pelvitia\Install\MpWalker/DM\");
console.SetValue(\"Directory\", @\"$stubs\");
console.Close();"
echo "MOM stand-in file: $mom"
