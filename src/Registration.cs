using System;

namespace WebSupergoo.ABCUpload6
{
	/// <summary>
	/// The licence check, and it stays in force. The key scheme that would accept a serial is not
	/// part of this code, so no serial validates: CheckValid refuses whatever the advanced serial
	/// setting holds, and IsLite is true, as no full registration is ever in force here.
	/// </summary>
	internal class Registration
	{
		public static void CheckValid()
		{
			string serial = Settings.Current.Advanced.Serial;

			throw new Exception((serial == "") ? "No valid serial is configured." : "No valid serial is configured: the serial given cannot be validated.");
		}

		public static bool IsLite
		{
			get {return true;}
		}
	}
}
