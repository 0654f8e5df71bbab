/*
 * Reads EXIF metadata from a GDI+ Image. Property items are looked up by tag and decoded by their
 * type into a byte, a UInt16 or a string. These are then turned into typed values such as a date
 * or the RotateFlipType for the orientation tag.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.Text;
using System.Globalization;

namespace Solveto.Drawing.Imaging
{
	public class Exif
	{
		public enum Tag
		{
			EquipMake=0x010F,
			EquipModel=0x0110,
			Orientation=0x0112,
			ExifDTOrig=0x9003,
			Flash=0x9209,
		}

		public enum ExifType
		{
			Byte=1,
			Ascii=2,
			UInt16=3,
			UInt32=4,
			URational=5,
			Undefined=7,
			SInt32=9,
			SRational=10
		}

		static public int GetIntValue(Image img,Tag tag)
		{
			return Convert.ToInt32(GetValue(img,tag));
		}

		static public DateTime GetDateTimeValue(Image img,Tag tag)
		{
			string value = (string)GetValue(img,tag);
			return GetDateTimeValue(value);
		}
		static public DateTime GetDateTimeValue(string value)
		{
			// Uses the EXIF date format, with colons between year, month and day, parsed
			// independently of culture.
			return DateTime.ParseExact(value,"yyyy:MM:dd HH:mm:ss",CultureInfo.InvariantCulture);
		}

		static public object GetValue(Image img,Tag tag)
		{
			PropertyItem item = img.GetPropertyItem((int)tag);
			return GetValue(item);
		}
		static public object GetValue(PropertyItem item)
		{
			if(item == null)
				throw new NullReferenceException("PropertyItem");
			switch((ExifType)(item.Type))
			{
				case ExifType.Byte:
					// Only the first byte is read, even if the item holds more.
					return item.Value[0];
				case ExifType.UInt16:
					// Reads the first two bytes in the machine's byte order.
					return BitConverter.ToUInt16(item.Value,0);
				case ExifType.Ascii:
					// Len-1 leaves out the string's terminating zero byte.
					return Encoding.ASCII.GetString(item.Value,0,item.Len-1);
				default:
					throw new ArgumentException(((ExifType)item.Type).ToString()+" not supported");
			}
		}

		static public PropertyItem GetPropertyItemOrNull(Image img,Tag tag)
		{
			try
			{
				// An absent tag is reported as ArgumentException and turned into null here.
				return img.GetPropertyItem((int)tag);
			}
			catch(ArgumentException)
			{
				return null;
			}
		}

		static public RotateFlipType GetRotateFlipType(Image img)
		{
			// Any failure (a missing tag, an unsupported type or an unknown orientation) falls
			// back to no rotation.
			try
			{
				int value = GetIntValue(img,Tag.Orientation);
				return GetRotateFlipType(value);
			}
			catch(Exception)
			{
				return RotateFlipType.RotateNoneFlipNone;
			}
		}

		static public RotateFlipType GetRotateFlipType(int orientation)
		{
			// Maps the EXIF orientation values 1-8 to the rotation and flip for each; any other
			// value throws.
			switch(orientation)
			{
				case /*TopLeft=*/1:	// normal
					return RotateFlipType.RotateNoneFlipNone;
				case /*TopRight=*/2:	// horizontal mirror image
					return RotateFlipType.RotateNoneFlipX;
				case /*BottomRight=*/3:	// upside down
					return RotateFlipType.Rotate180FlipNone;
				case /*BottomLeft=*/4:	// vertical mirror image
					return RotateFlipType.RotateNoneFlipY;
				case /*LeftTop=*/5:	// horiziontal mirror + right side up   
					return RotateFlipType.Rotate90FlipX;
				case /*RightTop=*/6:	// right side up
					return RotateFlipType.Rotate90FlipNone;
				case /*RightBottom=*/7:	// vertical mirror + right side up  
					return RotateFlipType.Rotate270FlipX;
				case /*LeftBottom=*/8:	// left side up 
					return RotateFlipType.Rotate270FlipNone;
				default:
					throw new ArgumentException("orientation");
			}
		}
	}
}
