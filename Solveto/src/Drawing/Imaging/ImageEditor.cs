/*
 * Holds one System.Drawing image at a time, loads it from a file or a drag-and-drop, converts its
 * pixel format and saves it with a chosen GDI+ encoder. Every replacement of the image goes
 * through SetImageCore, which disposes the cached BitmapReader and the previous image before
 * storing the new one, so the editor owns whatever image it holds. Conversions to 8bpp indexed
 * formats build a blank indexed bitmap, set its palette, and have the reader push each pixel
 * through a converter callback into a BitmapWriter. Exif orientation is either applied to the
 * pixels in memory or passed to the JPEG encoder as transformation parameters on save.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace Solveto.Drawing.Imaging
{
	public class ImageEditor : IDisposable
	{
		/// <summary>
		/// Path of the file last opened; cleared when Image is assigned directly, so it only names
		/// the file the current image was read from.
		/// </summary>
		string _path;
		/// <summary>
		/// Owned by the editor: SetImageCore disposes it when it is replaced or when the editor is
		/// disposed.
		/// </summary>
		Image _image = null;
		public event EventHandler ImageChanged;
		/// <summary>
		/// Encoder chosen for Save; null means the encoder matching the image's raw format is used
		/// instead.
		/// </summary>
		ImageCodecInfo _saveEncoder;
		/// <summary>
		/// Created lazily by GetReader over this editor and reused across conversions; dropped
		/// whenever the image changes, since it was built over the old one.
		/// </summary>
		BitmapReader _reader;

		public ImageEditor()
		{
		}

		/// <summary>
		/// Passing null disposes both the reader and the image and leaves the editor empty;
		/// ImageChanged is not raised here.
		/// </summary>
		public void Dispose()
		{
			SetImageCore(null);
		}

		private string TraceCategory
		{
			get
			{
				return "ImageEditor";
			}
		}

		public Image Image
		{
			get
			{
				return _image;
			}
			// Assigning the same instance does nothing; otherwise the old image is disposed, so
			// callers must not keep using it, and Path is cleared because the new image has no
			// source file.
			set
			{
				if (_image == value)
					return;

				SetImageCore(value);
				_path = null;
				OnImageChanged();
			}
		}

		/// <summary>
		/// Compares raw format GUIDs rather than ImageFormat objects, since separate instances of
		/// the same format are not reference-equal; false when no image is loaded.
		/// </summary>
		public bool Is(ImageFormat format)
		{
			Image image = Image;
			if (image == null)
				return false;

			return image.RawFormat.Guid == format.Guid;
		}

		/// <summary>
		/// Operations that need pixels go through this, so an empty editor fails with
		/// ArgumentNullException instead of a NullReferenceException.
		/// </summary>
		public Image ImageOrThrow
		{
			get
			{
				Image image = Image;
				if (image == null)
					throw new ArgumentNullException("image");

				return image;
			}
		}

		public string Path
		{
			get
			{
				return _path;
			}
		}

		/// <summary>
		/// The reader is disposed first because it reads from the old image, which is disposed
		/// right after.
		/// </summary>
		private void SetImageCore(Image value)
		{
			DisposeReader();
			if (_image != null)
				_image.Dispose();

			_image = value;
		}

		private void OnImageChanged()
		{
			if (ImageChanged != null)
				ImageChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Image.FromFile is evaluated before SetImageCore runs, so a failed open throws and leaves
		/// the current image and path untouched.
		/// </summary>
		public void Open(string path)
		{
			SetImageCore(Image.FromFile(path));
			_path = path;
			OnImageChanged();
		}

		#region DragDrop Support

		public void RegisterAsDropTarget(Control control)
		{
			control.AllowDrop = true;
			control.DragEnter += new DragEventHandler(OnDragEnter);
			control.DragDrop += new DragEventHandler(OnDragDrop);
		}

		/// <summary>
		/// Offers a copy effect only when the data carries at least one file path; otherwise Effect
		/// is left as it was.
		/// </summary>
		private void OnDragEnter(object sender, DragEventArgs e)
		{
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
			if (files != null && files.Length > 0)
			{
				e.Effect = DragDropEffects.Copy;
			}
		}

		/// <summary>
		/// Only the first dropped file is opened; any others are ignored.
		/// </summary>
		private void OnDragDrop(object sender, DragEventArgs e)
		{
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

			// get the first file
			if (files != null && files.Length > 0)
				Open(files[0]);
		}

		#endregion

		#region Save Support

		/// <summary>
		/// With no explicit encoder the getter falls back to GetRawFormatEncoder, so the image
		/// saves in the format it was loaded in, or throws NotSupportedException when that format
		/// has no encoder.
		/// </summary>
		public ImageCodecInfo SaveEncoder
		{
			get
			{
				if (_saveEncoder == null)
					return GetRawFormatEncoder();

				return _saveEncoder;
			}
			set
			{
				_saveEncoder = value;
			}
		}

		public void Save(string path)
		{
			ImageCodecInfo codec = SaveEncoder;

			ImageOrThrow.Save(path, codec, null);
		}

		/// <summary>
		/// FilterIndex is one-based and the encoder array zero-based, hence the minus one; this
		/// works because SetFilter lists the encoders in GetImageEncoders order. Cancelling returns
		/// the dialog result without saving.
		/// </summary>
		public DialogResult Save(IWin32Window owner)
		{
			using (SaveFileDialog dlg = CreateSaveFileDialog())
			{
				DialogResult result = dlg.ShowDialog(owner);
				if (result != DialogResult.OK)
					return result;

				SaveEncoder = GetEncoderInfo(dlg.FilterIndex - 1);
				Save(dlg.FileName);
			}

			return DialogResult.OK;
		}

		/// <summary>
		/// Guid.Empty matches no encoder's FormatID, so the first filter entry stays selected.
		/// </summary>
		public static SaveFileDialog CreateSaveFileDialog()
		{
			SaveFileDialog dlg = new SaveFileDialog();
			SetFilter(dlg, Guid.Empty);
			return dlg;
		}

		/// <summary>
		/// Prefills the opened path and preselects the filter of the image's own format; throws
		/// when no image is loaded.
		/// </summary>
		public void SetFilter(SaveFileDialog dlg)
		{
			dlg.FileName = Path;
			ImageCodecInfo encoder = GetRawFormatEncoder();
			SetFilter(dlg, encoder.FormatID);
		}

		/// <summary>
		/// Adds one "description (extensions)|extensions" pair per encoder, joined by '|', so
		/// dialog entry k corresponds to encoders[k]. filterIndex stays 0 when nothing matches, and
		/// adding one converts it to the dialog's one-based FilterIndex.
		/// </summary>
		public static void SetFilter(FileDialog dlg, Guid defaultFileFormat)
		{
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

			StringBuilder filter = new StringBuilder();
			int index = 0;
			int filterIndex = 0;
			foreach (ImageCodecInfo ici in encoders)
			{
				if (filter.Length > 0)
					filter.Append("|");

				filter.Append(ici.FormatDescription);
				filter.Append(" (");
				filter.Append(ici.FilenameExtension);
				filter.Append(")|");
				filter.Append(ici.FilenameExtension);

				if (defaultFileFormat == ici.FormatID)
					filterIndex = index;

				index++;
			}

			dlg.Filter = filter.ToString();
			dlg.FilterIndex = filterIndex + 1;
		}

		#endregion

		#region Indexed Pixel Formats

		/// <summary>
		/// The getter needs an image. Setting the current format does nothing; any other value
		/// replaces Image with a converted copy, which disposes the old image, clears Path and
		/// raises ImageChanged.
		/// </summary>
		public PixelFormat PixelFormat
		{
			get { return Image.PixelFormat; }
			set
			{
				if (value == this.PixelFormat)
					return;

				// Graphics cannot draw into an indexed bitmap, so 8bpp indexed takes the adaptive
				// palette.
				Image = (value == PixelFormat.Format8bppIndexed)
					? CreateBitmap(ConvertMode.Adaptive8bpp) : CreateBitmap(value, true);
			}
		}

		/// <summary>
		/// True for palette-based formats, which Graphics cannot draw into.
		/// </summary>
		public bool IsIndexed
		{
			get
			{
				return ((PixelFormat & PixelFormat.Indexed) != 0);
			}
		}

		/// <summary>
		/// None means no conversion; each other value picks the palette and per-pixel converter for
		/// an 8bpp indexed result.
		/// </summary>
		public enum ConvertMode
		{
			None = 0,
			Windows8bpp = 1,
			GrayScale8bpp = 2,
			Web8bpp = 3,
			Adaptive8bpp = 4
		}

		/// <summary>
		/// Goes through the Image setter, so the old image is disposed and ImageChanged fires.
		/// </summary>
		public void ConvertTo(ImageEditor.ConvertMode convert)
		{
			if (convert == ConvertMode.None)
				return;

			Image = CreateBitmap(convert);
		}

		/// <summary>
		/// One ImagePixelEventArgs serves every pixel of a conversion. For Adaptive8bpp the
		/// quantizer is built over the reader and also supplies the palette, and the nested
		/// CreateBitmap calls GetReader again, which resets that same reader before the pixels are
		/// written. None copies the image in its current format.
		/// </summary>
		private Bitmap CreateBitmap(ConvertMode convert)
		{
			ImagePixelEventArgs e = new ImagePixelEventArgs();
			switch (convert)
			{
			case ConvertMode.None:
				return CreateBitmap(ImageOrThrow.PixelFormat, true);
			case ConvertMode.Windows8bpp:
				return CreateBitmap(
					PixelFormat.Format8bppIndexed,
					ColorPalettes.WindowsDefault,
					ColorPalettes.ImagePixelConverterToWindows,
					e);
			case ConvertMode.GrayScale8bpp:
				return CreateBitmap(
					PixelFormat.Format8bppIndexed,
					ColorPalettes.GrayScale,
					ColorPalettes.ImagePixelConverterToGrayScale,
					e);
			case ConvertMode.Web8bpp:
				return CreateBitmap(
					PixelFormat.Format8bppIndexed,
					ColorPalettes.Web,
					ColorPalettes.ImagePixelConverterToWeb,
					e);
			case ConvertMode.Adaptive8bpp:
				e.ColorQuantizer = new ColorQuantizer(GetReader());
				return CreateBitmap(
					PixelFormat.Format8bppIndexed,
					e.ColorQuantizer.CreateColorPalette(),
					ColorQuantizer.ImagePixelConverter,
					e);
			default:
				throw new NotSupportedException(
					"ImageEditorConvert." + convert.ToString());
			}
		}

		private Bitmap CreateBitmap(
			PixelFormat format,
			ColorPalette palette,
			ImagePixelEventHandler converter)
		{
			return CreateBitmap(format, palette, converter,
				new ImagePixelEventArgs());
		}

		/// <summary>
		/// Only indexed formats are accepted, because the pixels are written through BitmapWriter
		/// rather than drawn. The target starts blank and gets its palette before any pixel is
		/// written; the writer is disposed before the bitmap is returned.
		/// </summary>
		private Bitmap CreateBitmap(
			PixelFormat format,
			ColorPalette palette,
			ImagePixelEventHandler converter,
			ImagePixelEventArgs e)
		{
			if ((format & PixelFormat.Indexed) == 0)
				throw new ArgumentOutOfRangeException("format");

			Bitmap bmp = CreateBitmap(format, false);
			bmp.Palette = palette;

			BitmapReader reader = GetReader();

			using (BitmapWriter writer = new BitmapWriter(bmp))
			{
				reader.WriteTo(writer, converter, e);
			}

			return bmp;
		}

		/// <summary>
		/// The new bitmap has the source's pixel size. With fCopyContents the image is drawn at 0,0
		/// and stretched to width by height in pixel units, so a differing DPI does not change the
		/// copied size; otherwise the bitmap is left blank.
		/// </summary>
		internal Bitmap CreateBitmap(PixelFormat format, bool fCopyContents)
		{
			Image image = ImageOrThrow;

			int width = image.Width;
			int height = image.Height;

			Bitmap bmp = new Bitmap(width, height, format);

			if (fCopyContents)
			{
				using (Graphics graph = Graphics.FromImage(bmp))
				{
					graph.PageUnit = GraphicsUnit.Pixel;
					graph.DrawImage(image, 0, 0, width, height);
				}
			}

			return bmp;
		}

		/// <summary>
		/// An existing reader is reset rather than recreated; it lives until the image changes or
		/// DisposeReader is called.
		/// </summary>
		public BitmapReader GetReader()
		{
			if (_reader == null)
				_reader = new BitmapReader(this);
			else
				_reader.Reset();

			return _reader;
		}

		/// <summary>
		/// A second call does nothing; the next GetReader then builds a fresh reader.
		/// </summary>
		public void DisposeReader()
		{
			if (_reader != null)
			{
				_reader.Dispose();
				_reader = null;
			}
		}

		#endregion

		#region Image Saving Support

		/// <summary>
		/// Throws NotSupportedException when no installed encoder handles the loaded format.
		/// </summary>
		public ImageCodecInfo GetRawFormatEncoder()
		{
			return GetEncoderInfo(ImageOrThrow.RawFormat.Guid);
		}

		/// <summary>
		/// index is zero-based in GetImageEncoders order; an out-of-range value throws
		/// IndexOutOfRangeException.
		/// </summary>
		public static ImageCodecInfo GetEncoderInfo(int index)
		{
			ImageCodecInfo[] encoders;

			// Get image codecs for all image formats.
			encoders = ImageCodecInfo.GetImageEncoders();

			return encoders[index];
		}

		/// <summary>
		/// Exact, case-sensitive comparison with each encoder's MIME type.
		/// </summary>
		public static ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			ImageCodecInfo[] encoders;

			// Get image codecs for all image formats.
			encoders = ImageCodecInfo.GetImageEncoders();

			// Find the correct image codec
			foreach(ImageCodecInfo encoder in encoders)
				if(encoder.MimeType == mimeType)
					return encoder;
			
			// else
			throw new NotSupportedException(
				string.Format("Encoder for MIME {0} not supported",
					mimeType));
		}

		/// <summary>
		/// Matches ImageCodecInfo.FormatID, which is the same GUID as ImageFormat.Guid, as
		/// GetRawFormatEncoder relies on.
		/// </summary>
		public static ImageCodecInfo GetEncoderInfo(Guid formatID)
		{
			ImageCodecInfo[] encoders;

			// Get image codecs for all image formats.
			encoders = ImageCodecInfo.GetImageEncoders();

			// Find the correct image codec
			foreach(ImageCodecInfo encoder in encoders)
				if(encoder.FormatID == formatID)
					return encoder;
			
			// else
			throw new NotSupportedException(
				string.Format("Encoder for GUID {0} not supported", formatID));
		}


		#endregion

		#region Exif Support

		/// <summary>
		/// Maps a rotate/flip to JPEG Transformation encoder values; combined cases add the
		/// rotation first, e.g. Rotate90FlipX yields two parameters, TransformRotate90 then
		/// TransformFlipHorizontal. Returns null for no transform and for any value not listed.
		/// </summary>
		private static EncoderParameters GetEncoderParameters(
			RotateFlipType type)
		{
			ArrayList values = new ArrayList();

			switch (type)
			{
			case RotateFlipType.RotateNoneFlipX:
				values.Add(EncoderValue.TransformFlipHorizontal);
				break;

			case RotateFlipType.Rotate180FlipNone:
				values.Add(EncoderValue.TransformRotate180);
				break;

			case RotateFlipType.RotateNoneFlipY:
				values.Add(EncoderValue.TransformFlipVertical);
				break;

			case RotateFlipType.Rotate90FlipNone:
				values.Add(EncoderValue.TransformRotate90);
				break;

			case RotateFlipType.Rotate90FlipX:
				values.Add(EncoderValue.TransformRotate90);
				values.Add(EncoderValue.TransformFlipHorizontal);
				break;

			case RotateFlipType.Rotate270FlipNone:
				values.Add(EncoderValue.TransformRotate270);
				break;

			case RotateFlipType.Rotate90FlipY:
				values.Add(EncoderValue.TransformRotate90);
				values.Add(EncoderValue.TransformFlipVertical);
				break;

			case RotateFlipType.RotateNoneFlipNone:
				break;
			}

			if (values.Count == 0)
				return null;

			EncoderParameters parameters = new EncoderParameters(values.Count);
			System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Transformation;
			for (int i = 0; i < values.Count; i++)
			{
				EncoderValue value = (EncoderValue) values[i];
				parameters.Param[i] = new EncoderParameter(encoder, (long) value);
			}

			return parameters;
		}

		/// <summary>
		/// Any ArgumentException while reading or mapping the Orientation tag leaves the image as
		/// it is. After the rotation ImageChanged is raised, but Path is kept.
		/// </summary>
		public void AdjustExifOrientation()
		{
			Image image = ImageOrThrow;

			RotateFlipType rotateFlipType;
			try
			{
				int orientation = Exif.GetIntValue(image, Exif.Tag.Orientation);
				rotateFlipType = Exif.GetRotateFlipType(orientation);
			}
			catch (ArgumentException)
			{
				return;
			}

			if (rotateFlipType == RotateFlipType.RotateNoneFlipNone)
				return;

			image.RotateFlip(rotateFlipType);
			// The pixels now stand upright, so the tag goes and is not applied again.
			image.RemovePropertyItem((int)Exif.Tag.Orientation);
			OnImageChanged();
		}

		/// <summary>
		/// Only JPEG, because the Transformation encoder values are applied by the JPEG encoder.
		/// </summary>
		public bool CanAdjustExifOrientationOnSave
		{
			get
			{
				return Is(ImageFormat.Jpeg);
			}
		}

		/// <summary>
		/// Returns null when the orientation needs no change.
		/// </summary>
		public EncoderParameters GetEncoderParametersToAdjustExifOrientation()
		{
			Image image = ImageOrThrow;
			RotateFlipType rotateFlipType = Exif.GetRotateFlipType(image);
			return GetEncoderParameters(rotateFlipType);
		}

		/// <summary>
		/// Unlike Save(IWin32Window), the dialog's filter choice is not read: the raw-format
		/// encoder is always used.
		/// </summary>
		public DialogResult SaveAdjustExifOrientation(IWin32Window owner)
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				SetFilter(dlg);

				DialogResult result = dlg.ShowDialog(owner);
				if (result != DialogResult.OK)
					return result;

				SaveAdjustExifOrientation(dlg.FileName);
			}

			return DialogResult.OK;
		}

		/// <summary>
		/// The Orientation tag is removed only when the encoder will transform the pixels, so
		/// viewers do not rotate the saved file twice; the removal also changes the in-memory
		/// image.
		/// </summary>
		public void SaveAdjustExifOrientation(string path)
		{
			Image image = ImageOrThrow;
			EncoderParameters parameters =
				GetEncoderParametersToAdjustExifOrientation();

			if (parameters != null)
				image.RemovePropertyItem((int)Exif.Tag.Orientation);

			image.Save(path, GetRawFormatEncoder(), parameters);
		}

		#endregion
	}

	/// <summary>
	/// Mutable per-pixel state handed to converter callbacks during one conversion.
	/// </summary>
	public class ImagePixelEventArgs : EventArgs
	{
		public ImagePixelEventArgs()
		{
		}

		public int MaxColors;

		internal ColorQuantizer ColorQuantizer;

		public Color Color;

		public byte ByteValue;

		/// <summary>
		/// Weighted luma; the weights sum to 1, so the result stays within 0 to 255.
		/// </summary>
		public double ColorLuminance
		{
			get
			{
				return Color.R * 0.299 + Color.G * 0.587 + Color.B * 0.114;
			}
		}

		/// <summary>
		/// Scales luminance to 0..MaxColors-1 and rounds by adding 0.5 before the truncating cast,
		/// e.g. MaxColors 256 and luminance 127.6 gives 128.1, then 128. MaxColors must be set
		/// first.
		/// </summary>
		public byte ColorLuminanceByte
		{
			get
			{
				return (byte) (ColorLuminance * (MaxColors - 1) / 255.0 + 0.5);
			}
		}
	}
}
