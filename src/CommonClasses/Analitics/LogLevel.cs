using System.Runtime.Serialization;

namespace CommonClasses.Analitics
{
	/// <summary>
	/// Error serializes as "description" through EnumMember, not "error"; readers of serialized
	/// levels must expect that string.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// none
		/// </summary>
		[EnumMember(Value = "none")]
		None = 0,

		/// <summary>
		/// info
		/// </summary>
		[EnumMember(Value = "info")]
		Info,

		/// <summary>
		/// warning
		/// </summary>
		[EnumMember(Value = "warning")]
		Warning,

		/// <summary>
		/// description
		/// </summary>
		[EnumMember(Value = "description")]
		Error,

		/// <summary>
		/// debug
		/// </summary>
		[EnumMember(Value = "debug")]
		Debug,
	}
}
