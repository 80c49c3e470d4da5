// Stand-in for classic Outlook, which these machines cannot have. It registers Outlook
// (HKCR\Outlook.Application\CurVer) and one mail profile "Outlook" whose accounts carry the
// addresses given on the command line, in the registry that Mono keeps for the current user, as
// the keys and value kinds that OutlookRegistryService.ReadAccounts reads. Running it again
// replaces the profile.
// Use: mono OutlookStandIn.exe anna@example.com bernd@example.com
using System.Text;
using Microsoft.Win32;

if (args.Length == 0)
{
    Console.Error.WriteLine("Aufruf: OutlookStandIn.exe adresse@example.com [weitere Adressen …]");
    return 1;
}

using (var curVer = Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer"))
    curVer.SetValue(null, "Outlook.Application.16");

const string profiles = @"Software\Microsoft\Office\16.0\Outlook\Profiles";
using (var root = Registry.CurrentUser.CreateSubKey(profiles))
    root.DeleteSubKeyTree("Outlook", throwOnMissingSubKey: false);
for (var index = 0; index < args.Length; index++)
{
    using var account = Registry.CurrentUser.CreateSubKey($@"{profiles}\Outlook\9375CFF0413111d3B88A00104B2A6676\{index + 1:D8}");
    // Outlook keeps these texts as UTF-16 with a closing NUL in binary values.
    account.SetValue("Account Name", Encoding.Unicode.GetBytes(args[index] + "\0"), RegistryValueKind.Binary);
    account.SetValue("Email", Encoding.Unicode.GetBytes(args[index] + "\0"), RegistryValueKind.Binary);
    Console.WriteLine($"Konto {index + 1}: {args[index]}");
}
Console.WriteLine("Outlook 16 mit dem Profil „Outlook“ eingetragen.");
return 0;
