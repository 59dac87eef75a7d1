// Stand-in for the keys that a Windows host's registry always holds and that cloning writes under.
using Microsoft.Win32;
foreach (var key in new[] { @"SOFTWARE\Wow6432Node", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SYSTEM\CurrentControlSet\Services" })
    Registry.LocalMachine.CreateSubKey(key).Close();
