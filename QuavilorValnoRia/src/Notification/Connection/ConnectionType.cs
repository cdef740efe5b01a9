// ConnectionType is the name that WiFiDirectConnector and ClipboardManager give to ValnoRiaConnectionType:
// ClipboardManager compares ValnoRiaSettings.ValnoRiaConnectionType with ConnectionType.WiFiDirect directly.
global using ConnectionType = Quavilor.ValnoRia.ValnoRiaConnectionType;
