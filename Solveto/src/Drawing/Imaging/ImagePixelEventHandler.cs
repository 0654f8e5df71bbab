namespace Solveto.Drawing.Imaging
{
	/// <summary>
	/// Converts the pixel in e.Color to e.ByteValue.
	/// </summary>
	public delegate void ImagePixelEventHandler(object sender, ImagePixelEventArgs e);
}
