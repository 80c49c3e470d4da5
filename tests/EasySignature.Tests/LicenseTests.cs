using EasySignature.Core;
using EasySignature.Windows;

namespace EasySignature.Tests;

public class LicenseTests
{
    [Fact]
    public void LicencePageVerifiesStoresAndLoadsTheKey()
    {
        using var folder = new TempFolder();
        var application = new SignatureApplication(folder.Path);
        Assert.Equal("", application.Licensing.LoadKey());
        // A key consisting only of whitespace counts as missing.
        Assert.Equal("Kein Lizenzschlüssel hinterlegt.", application.Licensing.Verify(" ").Message);
        Assert.Equal("Kein Lizenzschlüssel hinterlegt.", Assert.Throws<InvalidOperationException>(() => application.RequireLicense()).Message);

        // Surrounding spaces and line breaks are removed, and a new instance loads the stored key.
        application.Licensing.SaveKey("  ABCD-1234\r\n");

        Assert.Equal("ABCD-1234", new SignatureApplication(folder.Path).Licensing.LoadKey());
        // The stored key does not verify, so saving users is refused and nothing is written.
        Assert.False(application.Licensing.Verify("ABCD-1234").IsValid);
        Assert.Throws<InvalidOperationException>(() => application.SaveUsers(new[] { TestData.User("S-1-5-21-1-2-3-1001", "anna", "") }));
        Assert.Empty(application.Users.Load());
    }

    [Fact]
    public void VerifiedInfoDecidesExpiryCountDomainAndNfr()
    {
        var today = new DateTime(2026, 12, 14);
        // The expiry day itself is still valid; expired from the following day.
        Assert.Contains("abgelaufen", LicenseRules.ParseVerifiedInfo("10%corp.local", today.AddDays(-1), today).Message);
        Assert.True(LicenseRules.ParseVerifiedInfo("10%corp.local", today, today).IsValid);
        // The info reads count%domain. A missing domain, a count of zero or a non-numeric count is
        // invalid.
        Assert.False(LicenseRules.ParseVerifiedInfo("10", null, today).IsValid);
        Assert.False(LicenseRules.ParseVerifiedInfo("0%corp.local", null, today).IsValid);
        Assert.False(LicenseRules.ParseVerifiedInfo("zehn%corp.local", null, today).IsValid);
        var nfr = LicenseRules.ParseVerifiedInfo("NFR%Beispiel GmbH", null, today);
        // NFR gives 25 users and no domain, and the text after % becomes the company name.
        Assert.Equal((true, true, 25, "", "Beispiel GmbH"), (nfr.IsValid, nfr.IsNotForResale, nfr.UserCount, nfr.DomainName, nfr.CompanyName));
        var normal = LicenseRules.ParseVerifiedInfo("10%corp.local", null, today);
        Assert.Equal((10, "corp.local", false), (normal.UserCount, normal.DomainName, normal.IsNotForResale));
    }

    [Fact]
    public void DirectoryLoadChecksLicenceAndDomainBeforeAsking()
    {
        var service = new ActiveDirectoryService();
        var licensed = new LicenseInfo(true, 10, "corp.local", null, false, "", "Lizenz gültig");
        // The licence is checked first, and its message is passed through unchanged.
        Assert.Equal("keine", Assert.Throws<InvalidOperationException>(() => service.GetUsers("corp.local", LicenseInfo.Invalid("keine"))).Message);
        // A domain containing a space, or an LDAP address, is rejected as data. A domain other
        // than the licensed one is refused before any query is made.
        Assert.Throws<InvalidDataException>(() => service.GetUsers("corp local", licensed));
        Assert.Throws<InvalidDataException>(() => service.GetUsers("LDAP://corp.local", licensed));
        Assert.Contains("Domäne stimmt nicht", Assert.Throws<InvalidOperationException>(() => service.GetUsers("andere.local", licensed)).Message);
    }
}
