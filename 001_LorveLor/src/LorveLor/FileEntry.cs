using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorveLor;

/// <summary>
/// One row of the local or remote file grid. Rows are updated in place on refresh (UpdateFrom),
/// so every field notifies the grid when it changes.
/// </summary>
internal sealed class FileEntry : INotifyPropertyChanged
{
    private string _name = "", _fullPath = "", _extension = "";
    private bool _isFolder, _isDrive;
    private long _sizeBytes;
    private DateTime _modified;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
    public string Extension { get => _extension; set => Set(ref _extension, value); }
    public bool IsFolder { get => _isFolder; set => Set(ref _isFolder, value); }
    public bool IsDrive { get => _isDrive; set { if (Set(ref _isDrive, value)) Changed(nameof(IsSelectable)); } }
    public long SizeBytes { get => _sizeBytes; set => Set(ref _sizeBytes, value); }
    public DateTime Modified { get => _modified; set => Set(ref _modified, value); }

    /// <summary>Drives are navigation targets only: they can't be deleted, renamed or sent.</summary>
    public bool IsSelectable => !IsDrive;

    /// <summary>Takes a fresh listing's values for the same path.</summary>
    public void UpdateFrom(FileEntry f)
    {
        Name = f.Name;
        Extension = f.Extension;
        IsFolder = f.IsFolder;
        IsDrive = f.IsDrive;
        SizeBytes = f.SizeBytes;
        Modified = f.Modified;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    private void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
