/*
 * Exercises how user signature records move between CSV files, a folder-backed repository,
 * validation, data binding and directory attributes. The tests check both the resulting values and
 * the German error messages that point to a line or a rule. Tests that touch disk work inside a
 * TempFolder, which is disposed when each test ends.
 */
using System.ComponentModel;
using EasySignature.Core;

namespace EasySignature.Tests;

public class UserTests
{
    [Fact]
    public void CsvKeepsEveryFieldThroughARoundTrip()
    {
        using var folder = new TempFolder();
        var user = new UserSignatureData();
        // Each value holds its property name, an umlaut, the separator, quotes and a CRLF, so the
        // round trip covers quoting and embedded line breaks.
        foreach (var field in UserFields.All) field.Write(user, field.PropertyName + " ä;\"x\"\r\nzwei");
        var path = Path.Combine(folder.Path, "liste.csv");

        // The second, blank user must not come back, since Read is expected to yield a single row.
        UserCsv.Write(path, new[] { user, new UserSignatureData() });
        var read = Assert.Single(UserCsv.Read(path));

        foreach (var field in UserFields.All) Assert.Equal(field.Read(user), field.Read(read));
    }

    [Fact]
    public void CsvNamesTheLineOfAMalformedRow()
    {
        using var folder = new TempFolder();
        var wrongCount = folder.Write("a.csv", "Sid;DisplayName\r\nS-1-5-1;anna\r\n;;\r\nS-1-5-2;bernd;zu viel\r\n");
        Assert.Contains("Zeile 4", Assert.Throws<InvalidDataException>(() => UserCsv.Read(wrongCount)).Message);
        // An unclosed quote is reported at the line where the quote opens.
        var unclosed = folder.Write("b.csv", "Sid;DisplayName\r\n\"S-1-5-1;anna\r\n");
        Assert.Contains("Zeile 2", Assert.Throws<InvalidDataException>(() => UserCsv.Read(unclosed)).Message);
        var unknown = folder.Write("c.csv", "Sid;Schuhgröße\r\n");
        Assert.Contains("Zeile 1", Assert.Throws<InvalidDataException>(() => UserCsv.Read(unknown)).Message);
    }

    [Fact]
    public void RepositoryStartsEmptyAndReturnsWhatWasSaved()
    {
        using var folder = new TempFolder();
        var repository = new UserRepository(Path.Combine(folder.Path, "Signatures"));
        // A repository whose folder does not exist yet loads nothing.
        Assert.Empty(repository.Load());

        repository.Save(new[] { TestData.User("S-1-5-21-1-2-3-1001", "anna", "anna@example.com", "Vertrieb") });

        var loaded = Assert.Single(repository.Load());
        // The phone number is not passed in, so it comes from TestData.User's defaults.
        Assert.Equal(("S-1-5-21-1-2-3-1001", "anna", "Vertrieb", "+49 30 1234"), (loaded.Sid, loaded.DisplayName, loaded.Department, loaded.PhoneNumber));
    }

    [Fact]
    public void ValidateRequiresSidAndLoginUniqueSidsAndTheLicensedCount()
    {
        var anna = TestData.User("S-1-5-21-1-2-3-1001", "anna", "");
        // One user with a limit of 1 passes, so the licensed count is inclusive.
        UserFields.Validate(new[] { anna }, 1);
        Assert.Contains("Pflichtfelder", Assert.Throws<InvalidDataException>(() => UserFields.Validate(new[] { new UserSignatureData { Sid = "S-1-5-1" } }, 5)).Message);
        // The SIDs differ only in case, so duplicate detection ignores case.
        Assert.Contains("mehrfach", Assert.Throws<InvalidDataException>(() => UserFields.Validate(new[] { anna, TestData.User("s-1-5-21-1-2-3-1001", "bernd", "") }, 5)).Message);
        Assert.Contains("lizenziert sind 1", Assert.Throws<InvalidDataException>(() => UserFields.Validate(new[] { anna, TestData.User("S-1-5-2", "bernd", "") }, 1)).Message);
        // Whitespace-only values count as empty.
        Assert.True(UserFields.IsEmpty(new UserSignatureData { City = "  " }));
    }

    [Fact]
    public void AnEditedUserTellsItsBoundListAndCopiesStayIndependent()
    {
        var user = TestData.User("S-1", "anna", "");
        var list = new BindingList<UserSignatureData> { user };
        var changes = new List<ListChangedType>();
        list.ListChanged += (_, e) => changes.Add(e.ListChangedType);
        var copy = user.Copy();

        user.City = "Berlin";
        // Assigning the same value again must raise no second ItemChanged.
        user.City = "Berlin";

        Assert.Equal(ListChangedType.ItemChanged, Assert.Single(changes));
        Assert.Equal("", copy.City);
        // Null is stored as an empty string.
        Assert.Equal("", new UserSignatureData { City = null! }.City);
    }

    [Fact]
    public void DirectoryValuesMapAndRefreshOnlyTheSelectedUsersBySid()
    {
        var values = DirectoryUserData.Attributes.ToDictionary(a => a, a => a + "-Wert");
        var mapped = DirectoryUserData.FromAttributes("S-1-5-9", name => values[name]);
        // Both Title and Position come from the title attribute.
        Assert.Equal(("cn-Wert", "title-Wert", "title-Wert", "mail-Wert", "l-Wert", "co-Wert"),
            (mapped.DisplayName, mapped.Title, mapped.Position, mapped.EmailAddress, mapped.City, mapped.Country));

        var selected = new[] { TestData.User("S-1-5-1", "anna", "alt@example.com"), TestData.User("S-1-5-2", "bernd", "") };
        var fresh = TestData.User("s-1-5-1", "anna", "neu@example.com");
        // The lower-case SID still matches anna, carl is not selected and is ignored, and bernd
        // keeps his values, so one user is updated.
        var result = DirectoryUserData.RefreshSelected(selected, new[] { fresh, TestData.User("S-1-5-3", "carl", "") });
        Assert.Equal(1, result.UpdatedCount);
        Assert.Equal(new[] { "neu@example.com", "" }, result.Users.Select(u => u.EmailAddress));
        // The result holds a copy, not the directory instance.
        Assert.NotSame(fresh, result.Users[0]);

        // Two directory entries with the same SID throw, and so does an entry without a SID.
        Assert.Throws<InvalidDataException>(() => DirectoryUserData.RefreshSelected(selected, new[] { fresh, fresh.Copy() }));
        Assert.Throws<InvalidDataException>(() => DirectoryUserData.RefreshSelected(selected, new[] { new UserSignatureData() }));
    }
}
