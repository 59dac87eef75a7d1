// Part of the stand-in install (setup.sh): the registry values and the two services that the watched
// server's installer leaves, written as DataStore.deployClone writes them; then both services started.
using Microsoft.Win32;
using System.ServiceProcess;
var ds = Environment.GetEnvironmentVariable("DS_WIN");
var java = Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node\Apache Software Foundation\Procrun 2.0\DualShield\Parameters\Java");
java.SetValue("Jvm", ds + @"\jre\bin\server\jvm.dll");
java.SetValue("JvmMs", 256, RegistryValueKind.DWord);
java.SetValue("JvmMx", 1024, RegistryValueKind.DWord);
java.SetValue("Options", new[] { "-Dcatalina.home=" + ds + @"\tomcat" }, RegistryValueKind.MultiString);
java.Close();
var services = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services");
var mysql = services.CreateSubKey("MySQL(DUAL)");
mysql.SetValue("DisplayName", "MySQL(Dual)");
mysql.SetValue("ImagePath", "\"" + ds + "\\mysql\\bin\\mysqld\" --defaults-file=\"" + ds + @"\mysql\das.ini"" MySQL(DUAL)", RegistryValueKind.ExpandString);
mysql.Close();
var server = services.CreateSubKey("DualShield");
server.SetValue("DependOnService", "MySQL(DUAL)");
server.SetValue("DisplayName", "DualShield Server");
server.SetValue("ImagePath", "\"" + ds + @"\tomcat\bin\tomcat8.exe"" //RS//DualShield", RegistryValueKind.ExpandString);
server.Close();
services.Close();
foreach (var name in new[] { "MySQL(DUAL)", "DualShield" })
{
    var service = new ServiceController(name);
    if (service.Status != ServiceControllerStatus.Running) service.Start();
}
