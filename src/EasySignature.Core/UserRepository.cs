namespace EasySignature.Core;

/// <summary>
/// The stored user list, kept in the Signatures folder in the CSV format of <see cref="UserCsv"/>.
/// </summary>
public sealed class UserRepository(string signatureDirectory)
{
    public string FilePath { get; } = Path.Combine(signatureDirectory, "users.csv");

    /// <summary>
    /// Empty when nothing is stored yet. A damaged file throws.
    /// </summary>
    public IReadOnlyList<UserSignatureData> Load() => File.Exists(FilePath) ? UserCsv.Read(FilePath) : [];

    /// <summary>
    /// Replaces the stored list atomically.
    /// </summary>
    public void Save(IEnumerable<UserSignatureData> users) => UserCsv.Write(FilePath, users);
}
