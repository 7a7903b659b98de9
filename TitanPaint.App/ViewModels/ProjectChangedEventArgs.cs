namespace TitanPaint.App.ViewModels;

/// What changed in the project, and on which page.
public sealed class ProjectChangedEventArgs : EventArgs
{
    /// <summary>
    /// Kind and page are fixed at construction; handlers cannot alter them.
    /// </summary>
    public ProjectChangedEventArgs(ChangeKind kind, int page)
    {
        Kind = kind;
        Page = page;
    }

    public ChangeKind Kind { get; }

    public int Page { get; }
}
