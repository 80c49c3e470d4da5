using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EasySignature.Core;

/// <summary>
/// One user's signature values. Every property is "" rather than null. A change is reported through
/// PropertyChanged, so a BindingList holding the user shows and counts the edit.
/// </summary>
public sealed class UserSignatureData : INotifyPropertyChanged
{
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Sid { get => Get(); set => Set(value); }
    public string DisplayName { get => Get(); set => Set(value); }
    public string Title { get => Get(); set => Set(value); }
    public string FirstName { get => Get(); set => Set(value); }
    public string LastName { get => Get(); set => Set(value); }
    public string EmailAddress { get => Get(); set => Set(value); }
    public string PhoneNumber { get => Get(); set => Set(value); }
    public string MobileNumber { get => Get(); set => Set(value); }
    public string FaxNumber { get => Get(); set => Set(value); }
    public string Company { get => Get(); set => Set(value); }
    public string Department { get => Get(); set => Set(value); }
    public string Position { get => Get(); set => Set(value); }
    public string PostalCode { get => Get(); set => Set(value); }
    public string City { get => Get(); set => Set(value); }
    public string State { get => Get(); set => Set(value); }
    public string Country { get => Get(); set => Set(value); }

    /// <summary>
    /// An independent copy of the values, without the listeners of this instance.
    /// </summary>
    public UserSignatureData Copy()
    {
        var copy = new UserSignatureData();
        foreach (var value in values) copy.values.Add(value.Key, value.Value);
        return copy;
    }

    private string Get([CallerMemberName] string name = "") => values.TryGetValue(name, out var value) ? value : "";

    private void Set(string? value, [CallerMemberName] string name = "")
    {
        value ??= "";
        if (Get(name) == value) return;
        values[name] = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
