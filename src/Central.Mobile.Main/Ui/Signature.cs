/*
 * Holds the fixed width and height, 361 by 128, of signature bitmaps.
 */
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui
{
	public class Signature
	{
		public const int BITMAP_WIDTH = 361;
		public const int BITMAP_HEIGHT = 128;
	}
}
