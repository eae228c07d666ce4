/*
 * Holds Glyph, a table of named one-character string constants, along with two small enums,
 * PaintTool and PhotoLight.
 */
namespace PuppetAtelier
{
	/// <summary>
	/// Each value is one character written as a Unicode escape. Because these are const, the
	/// compiler copies the value into every caller, so code in other assemblies keeps the old
	/// character until it is rebuilt.
	/// </summary>
	public static class Glyph
	{
		public const string PlusCircle = "\uE3D6";
		public const string MinusCircle = "\uE32C";
		public const string FolderOpen = "\uE256";
		public const string Globe = "\uE288";
		public const string Smiley = "\uE436";
		public const string Pencil = "\uE3B4";
		public const string House = "\uE2C2";
		public const string Images = "\uE834";
		public const string Gear = "\uE272";
		public const string Sparkle = "\uE6A2";
		public const string Brush = "\uE6F0";
		public const string Medal = "\uE320";
		public const string Palette = "\uE6C8";
		public const string Turn = "\uE094";
		public const string Flower = "\uE75E";
		public const string Check = "\uE182";
		public const string ArrowLeft = "\uE058";
		public const string Pen = "\uE3AA";
		public const string Eraser = "\uE21E";
		public const string Eyedropper = "\uE568";
		public const string Bucket = "\uE392";
		public const string Stamp = "\uEA48";
		public const string Roller = "\uE6F4";
		public const string Circle = "\uE18A";
		public const string Drop = "\uE210";
		public const string CircleHalf = "\uE18C";
		public const string Heart = "\uE2A8";
		public const string Star = "\uE46A";
		public const string Eyes = "\uEE5C";
		public const string Clockwise = "\uE036";
		public const string DropHalf = "\uE566";
		public const string CaretUp = "\uE13C";
		public const string CaretDown = "\uE136";
		public const string CaretLeft = "\uE138";
		public const string CaretRight = "\uE13A";
		public const string Crosshair = "\uE1D8";
		public const string CounterClockwise = "\uE038";
		public const string Broom = "\uEC54";
		public const string Camera = "\uE10E";
		public const string Floppy = "\uE248";
		public const string Question = "\uE3E8";
		public const string Eye = "\uE220";
		public const string TextAa = "\uE6EE";
		public const string Copy = "\uE1CA";
		public const string Trash = "\uE4A6";
		public const string Square = "\uE45E";
		public const string Phone = "\uE1E0";
		public const string BendLeft = "\uE024";
		public const string Speaker = "\uE44A";
		public const string Music = "\uE340";
		public const string Wind = "\uE5D2";
		public const string Frame = "\uE626";
		public const string X = "\uE4F6";
		public const string Wave = "\uE580";
		public const string CheckCircle = "\uE184";
		public const string CircleDashed = "\uE602";
		public const string Sliders = "\uE434";
		public const string Mirror = "\uED6A";
		public const string WarningCircle = "\uE4E2";
		public const string ZoomIn = "\uE310";
		public const string ZoomOut = "\uE30E";
		public const string Lock = "\uE2FA";
		public const string Backspace = "\uE0AE";
		public const string Keyboard = "\uE2D8";
	}

	/// <summary>
	/// Members take the values 0 to 5 in declaration order, so Marker is the default. Reordering or
	/// inserting members changes what any stored integer refers to.
	/// </summary>
	public enum PaintTool
	{
		Marker,
		SoftBrush,
		Eraser,
		Picker,
		RegionFill,
		Stamp
	}

	/// <summary>
	/// Daylight is 0 and is therefore the value of any unset field of this type; Lamp is 1 and
	/// Studio is 2.
	/// </summary>
	public enum PhotoLight
	{
		Daylight,
		Lamp,
		Studio
	}
}
