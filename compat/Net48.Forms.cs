/*
 * Windows Forms members of .NET 8 that net48 lacks, as C# 14 extension members for the tray program.
 */
namespace Altatec.Compat;

internal static class Net48Forms
{
    extension(TextBox box)
    {
        /// <summary>net48 draws no cue banner; the text is kept as the box's accessible description.</summary>
        public string PlaceholderText { get => box.AccessibleDescription ?? ""; set => box.AccessibleDescription = value; }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 starts the dialog at the selected path.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        /// <summary>net48 always shows the description inside the dialog; there is nothing to switch.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
