namespace EasySignature.App;

/// <summary>
/// TextBox.PlaceholderText came with .NET Core 3.0. Mono's Windows Forms cannot draw a cue text, so
/// the text is kept as the box's accessible description.
/// </summary>
internal static class FormsCompat
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? "";
            set => box.AccessibleDescription = value;
        }
    }
}
