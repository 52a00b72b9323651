using Xunit;

namespace Drasario.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void Builds() { Assert.True(UnityEngine.Application.isPlaying); }
	}
}
