using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace MivaRel.UI
{
    /// <summary>
    /// One texture of the opened YTD as the grids show it: its record, a preview of its top mip,
    /// and the replacement DDS chosen for it.
    /// </summary>
    public sealed class TextureRow : INotifyPropertyChanged
    {
        private BitmapSource? _replacementPreviewImage;
        private string? _selectedDdsPath;
        private string _replaceStatus = "";

        public TextureRow(TextureRecord record, byte[] physicalData)
        {
            Record = record;
            // Built once; it stays null for unsupported or truncated data and never changes later.
            PreviewImage = CreatePreview(physicalData, record.PhysicalOffset, record.Width, record.Height, record.DxgiFormat);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public TextureRecord Record { get; }

        public string Name => Record.Name;

        public string Size => $"{Record.Width}x{Record.Height}";

        public string DdsType => YtdToolCore.GetDxgiFormatName(Record.DxgiFormat);

        public BitmapSource? PreviewImage { get; }

        public BitmapSource? ReplacementPreviewImage
        {
            get => _replacementPreviewImage;
            set => SetField(ref _replacementPreviewImage, value);
        }

        public string? SelectedDdsPath
        {
            get => _selectedDdsPath;
            set
            {
                // SelectedDdsName is derived from this path, so it gets its own notification too.
                SetField(ref _selectedDdsPath, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDdsName)));
            }
        }

        /// <summary>
        /// A null or blank path shows as an empty name.
        /// </summary>
        public string SelectedDdsName => string.IsNullOrWhiteSpace(SelectedDdsPath) ? "" : Path.GetFileName(SelectedDdsPath);

        public string ReplaceStatus
        {
            get => _replaceStatus;
            set => SetField(ref _replaceStatus, value);
        }

        public static BitmapSource? CreateReplacementPreview(DdsTextureData dds)
        {
            // Replacement texture bytes start at offset 0, unlike a YTD record.
            return CreatePreview(dds.TextureBytes, 0, dds.Width, dds.Height, dds.DxgiFormat);
        }

        /// <summary>
        /// Decodes the top mip into a frozen Bgra32 bitmap. Formats the decoder can't show (BC6H
        /// and the SNORM ones) and data that is cut short give null.
        /// </summary>
        private static BitmapSource? CreatePreview(byte[] data, int offset, int width, int height, int dxgiFormat)
        {
            // Values not listed map to Unknown and return null before any decoding.
            CompressionFormat format = dxgiFormat switch
            {
                70 or 71 or 72 => CompressionFormat.Bc1WithAlpha,
                73 or 74 or 75 => CompressionFormat.Bc2,
                76 or 77 or 78 => CompressionFormat.Bc3,
                79 or 80 => CompressionFormat.Bc4,
                82 or 83 => CompressionFormat.Bc5,
                97 or 98 or 99 => CompressionFormat.Bc7,
                _ => CompressionFormat.Unknown
            };

            if (format == CompressionFormat.Unknown)
                return null;

            try
            {
                // BC1 and BC4 use 8 bytes per 4x4 block, the others 16. Sizes round up to whole
                // blocks: 256x128 BC3 gives 64*32*16 = 32768 bytes, and 6x6 BC1 gives 2*2*8 = 32.
                int bytesPerBlock = format is CompressionFormat.Bc1WithAlpha or CompressionFormat.Bc4 ? 8 : 16;
                int topMipSize = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * bytesPerBlock;
                // Only the top mip is copied. AsSpan throws when data is shorter than offset plus
                // that size, and the catch turns this into null.
                ColorRgba32[] pixels = new BcDecoder().DecodeRaw(data.AsSpan(offset, topMipSize).ToArray(), width, height, format);

                // The decoder returns RGBA, while Bgra32 needs blue first, so red and blue are
                // swapped.
                var bgra = new byte[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    bgra[i * 4] = pixels[i].b;
                    bgra[i * 4 + 1] = pixels[i].g;
                    bgra[i * 4 + 2] = pixels[i].r;
                    bgra[i * 4 + 3] = pixels[i].a;
                }

                // 96 DPI; the stride is 4 bytes per pixel, e.g. 1024 bytes for a 256-wide texture.
                var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that built it.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always notifies, even when the value is unchanged.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
