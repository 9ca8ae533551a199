using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MivaRel.UI
{
    /// <summary>
    /// One DDS row of the Create tab. The row template binds these, and the handlers change them
    /// after the rows are shown.
    /// </summary>
    public sealed class CreateDdsRow : INotifyPropertyChanged
    {
        private int _index;
        private string _textureName = "";
        private string _textureLabel = "";
        private string _ddsLabel = "";
        private string? _ddsPath;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every setter raises PropertyChanged with its own name through CallerMemberName, so bound
        /// cells refresh.
        /// </summary>
        public int Index
        {
            get => _index;
            set => SetField(ref _index, value);
        }

        public string TextureName
        {
            get => _textureName;
            set => SetField(ref _textureName, value);
        }

        public string TextureLabel
        {
            get => _textureLabel;
            set => SetField(ref _textureLabel, value);
        }

        public string DdsLabel
        {
            get => _ddsLabel;
            set => SetField(ref _ddsLabel, value);
        }

        public string? DdsPath
        {
            get => _ddsPath;
            set => SetField(ref _ddsPath, value);
        }

        /// <summary>
        /// Always notifies, even when the new value equals the old one; there is no equality check.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
