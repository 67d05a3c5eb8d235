/*
 * Category labels that Log pads to six characters in each line.
 */
namespace Syletro.Sphere
{
	internal static class Category
	{
		internal const string Debug = @"DEBUG";
		internal const string Info = @"INFO";
		internal const string Warning = @"WARN";
		internal const string Error = @"ERROR";
	}
}
