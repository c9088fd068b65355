# Stands in for the app's uninstall script: it only says what the real one would do.
param([string]$InstallRoot)
Write-Output "uninstall: would remove the app installed in $InstallRoot"
exit 0
