/*
 * String and byte constants for building and recognising PJL headers and footers around print job
 * data. Composite sequences are built from the smaller ones, so changing PjlStart or LineFeed
 * changes every sequence that uses them.
 */
namespace Common
{
	public class PjlConstants
	{
		/// <summary>
		/// Esc character. Printer language hex code: 1B.
		/// </summary>
		public const string EscapeCharacter = "\x1B";

		/// <summary>
		/// Same value as EscapeCharacter, for searching raw byte buffers rather than strings.
		/// </summary>
		public const byte EscapeCharacterByte = 0X1B;

		/// <summary>
		/// Sequence to start PJL. Printer language hex code: 1B-25-2D-31-32-33-34-35-58.
		/// </summary>
		public const string PjlStart = EscapeCharacter + "%-12345X";

		/// <summary>
		/// PJL job command. Printer language hex code: 40-50-4A-4C-20-4A-4F-42.
		/// </summary>
		public const string JobCommand = "@PJL JOB";

		/// <summary>
		/// The language name is appended after '='; EnterPrefix matches an ENTER command whatever
		/// its argument.
		/// </summary>
		public const string EnterLanguage = "@PJL ENTER LANGUAGE=";

		public const string EnterPrefix = "@PJL ENTER";

		/// <summary>
		/// StartSequence and FooterSequence end their commands with this bare line feed and no
		/// carriage return.
		/// </summary>
		public const string LineFeed = "\n";

		/// <summary>
		/// Byte forms of the line-end characters, for scanning job data byte by byte.
		/// </summary>
		public const byte LineFeedByte = 0X0A;

		public const byte CarriageReturnByte = 0X0D;

		/// <summary>
		/// Sequence after which PJL document starts. Printer language hex code: 1B-25-2D-31-32-33-34-35-58-40-50-4A-4C-20-4A-4F-42-0A.
		/// </summary>
		public const string StartSequence = PjlStart + JobCommand + LineFeed;

		/// <summary>
		/// Sequence to end PJL. Printer language hex code: 1B-25-2D-31-32-33-34-35-58-40-50-4A-4C-20-45-4F-4A-0A-1B-25-2D-31-32-33-34-35-58.
		/// </summary>
		public const string FooterSequence = PjlStart + "@PJL EOJ" + LineFeed + PjlStart;

		/// <summary>
		/// Used to force driver model to Black and White (override TorleTec Driver behaviour) Printer language hex code: 40-50-4A-4C-20-43-4F-4D-4D-45-4E-54-20-59-53-54-43-4F-4C-4F-52-3D-47-52-41-59-53-43-41-4C-45.
		/// </summary>
		public const string DriverForceBw = "@PJL COMMENT YST-COLOR=GRAYSCALE";

		/// <summary>
		/// PCL start: 1B-45.
		/// </summary>
		public const string PclStartBytes = EscapeCharacter + "E";

		/// <summary>
		/// Sequence to start PJL. Printer language hex code: 1B-25-2D-31-32-33-34-35-58-40-50-4A-4C.
		/// </summary>
		public const string UelWithPjlPrefix = PjlStart + "@PJL";
	}
}
