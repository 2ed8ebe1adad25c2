/*
 * Severity levels in ascending numeric order; None, at 6, sits above every real level.
 */
namespace BraneNia.Logging.Compatibility
{
	public enum LogLevel
	{
		Trace = 0,
		Debug = 1,
		Information = 2,
		Warning = 3,
		Error = 4,
		Critical = 5,
		None = 6
	}
}
