/*
 * Checks that StartupArguments splits arguments into numeric process ids and other names, each in
 * the given order.
 */
using Xunit;

namespace ConsoleShell.Tests
{
	public class StartupArgumentsTests
	{
		[Fact]
		public void NumbersAreIdsAndTheRestNamesInOrder()
		{
			var arguments = new StartupArguments(new[] { "12", "dotnet", "7", "Sample" });

			Assert.Equal(new[] { 12, 7 }, arguments.ProcessIds);
			Assert.Equal(new[] { "dotnet", "Sample" }, arguments.ProcessNames);
		}
	}
}
